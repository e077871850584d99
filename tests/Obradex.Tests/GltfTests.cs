using System;
using System.IO;
using System.Linq;
using System.Text;
using Obradex;

namespace Obradex.Tests
{
    public class GltfTests
    {
        public GltfTests() { _ = Entorno.Datos; }

        const double Pie = Importador.Pie;
        static readonly string Prim = "[{\"attributes\":{\"POSITION\":0},\"indices\":1}]";

        static double[] Punto(GModelo m, int i) => m.Puntos.Skip(i * 3).Take(3).ToArray();

        static void Igual(double[] esperado, double[] real)
        {
            for (int k = 0; k < 3; k++) Assert.Equal(esperado[k], real[k], 6);
        }

        [Fact]
        public void Lee_AplicaLosNodosYPasaDeYArribaEnMetrosAZArribaEnPies()
        {
            string d = Entorno.Carpeta("nodos");
            var tri = new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 0 };
            // Padre con matriz (traslación 1,2,3) e hijo con escala 2 y giro de 90° sobre Y.
            var m = Gltf.Lee(Entorno.Gltf(Path.Combine(d, "a.gltf"), tri, new ushort[] { 0, 1, 2 }, Prim,
                "[{\"matrix\":[1,0,0,0,0,1,0,0,0,0,1,0,1,2,3,1],\"children\":[1]},"
                + "{\"scale\":[2,2,2],\"rotation\":[0,0.70710678,0,0.70710678],\"mesh\":0}]"), d);
            Assert.Equal(1, m.Triangulos);
            Igual(new[] { 1 * Pie, -1 * Pie, 2 * Pie }, Punto(m, 0));   // (1,2,1) en Y arriba
            Igual(new[] { 1 * Pie, -3 * Pie, 4 * Pie }, Punto(m, 1));   // (1,4,3)
            Assert.Equal("Default", m.Materiales.Single().Nombre);       // sin material: el de defecto
            Assert.Equal(0, m.MaterialDe.Single());

            // Un espejo (determinante negativo) invierte el orden de los vértices.
            m = Gltf.Lee(Entorno.Gltf(Path.Combine(d, "b.gltf"), tri, new ushort[] { 0, 1, 2 }, Prim, "[{\"scale\":[-1,1,1],\"mesh\":0}]"), d);
            Igual(new[] { -Pie, 0, 0 }, Punto(m, 0));
            Igual(new[] { 0, 0, 0.0 }, Punto(m, 1));
            Igual(new[] { 0, 0, Pie }, Punto(m, 2));
        }

        [Fact]
        public void Lee_GlbConVerticesIntercaladosIndicesDeUnByteYMaterial()
        {
            var bin = new MemoryStream();
            var w = new BinaryWriter(bin);
            foreach (var v in new[] { new float[] { 0, 0, 0 }, new float[] { 2, 0, 0 }, new float[] { 0, 0, 3 } })
            {
                foreach (var f in v) w.Write(f);
                w.Write(-1);   // relleno del paso de 16 bytes
            }
            w.Write(new byte[] { 0, 1, 2, 0 });
            string json = "{\"asset\":{\"version\":\"2.0\"},\"extensionsRequired\":[\"KHR_materials_transmission\"],\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}],"
                + "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}],"
                + "\"materials\":[{\"name\":\"Vidrio\",\"alphaMode\":\"BLEND\",\"pbrMetallicRoughness\":{\"baseColorFactor\":[0.1,0.2,0.3,0.4],\"baseColorTexture\":{\"index\":0}},"
                + "\"extensions\":{\"KHR_materials_transmission\":{\"transmissionFactor\":0.5}}}],"
                + "\"textures\":[{\"source\":0}],\"images\":[{\"uri\":\"../tex/falta%20a.png\"}],"
                + "\"buffers\":[{\"byteLength\":52}],\"bufferViews\":[{\"buffer\":0,\"byteLength\":48,\"byteStride\":16},{\"buffer\":0,\"byteOffset\":48,\"byteLength\":3}],"
                + "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"},{\"bufferView\":1,\"componentType\":5121,\"count\":3,\"type\":\"SCALAR\"}]}";
            json = json.PadRight((json.Length + 3) / 4 * 4);
            var glb = new MemoryStream();
            var g = new BinaryWriter(glb);
            g.Write(0x46546C67); g.Write(2); g.Write(12 + 8 + json.Length + 8 + 52);
            g.Write(json.Length); g.Write(0x4E4F534A); g.Write(Encoding.ASCII.GetBytes(json));
            g.Write(52); g.Write(0x004E4942); g.Write(bin.ToArray());
            string d = Entorno.Carpeta("glb");
            File.WriteAllBytes(Path.Combine(d, "m.glb"), glb.ToArray());

            var m = Gltf.Lee(Path.Combine(d, "m.glb"), d);
            Igual(new[] { 2 * Pie, 0, 0 }, Punto(m, 1));
            Igual(new[] { 0, -3 * Pie, 0 }, Punto(m, 2));
            var vidrio = m.Materiales[0];
            Assert.Equal(("Vidrio", 0.1, 0.4, 0.5, true, 1.0, 1.0), (vidrio.Nombre, vidrio.R, vidrio.A, vidrio.Transmision, vidrio.Mezcla, vidrio.Rough, vidrio.Metal));
            Assert.Null(vidrio.Textura);
            Assert.Equal(new[] { "../tex/falta%20a.png" }, m.TexturasFaltan);
            Assert.Equal(2, m.Materiales.Count);   // la primitiva sin material usa el de defecto
            Assert.Equal(1, m.MaterialDe.Single());
        }

        [Fact]
        public void Lee_UnFicheroQueNoSePuedeLeerEsUnAviso()
        {
            string d = Entorno.Carpeta("malos");
            string f = Path.Combine(d, "x.gltf");
            File.WriteAllText(f, "{\"asset\":{\"version\":\"2.0\"},\"extensionsRequired\":[\"KHR_draco_mesh_compression\"]}");
            Assert.Contains("KHR_draco_mesh_compression", Assert.Throws<AvisoError>(() => Gltf.Lee(f, d)).Message);
            File.WriteAllText(f, "no es json");
            Assert.StartsWith("The model file is damaged", Assert.Throws<AvisoError>(() => Gltf.Lee(f, d)).Message);
            File.WriteAllText(f, "{\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}],\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0}}]}],"
                + "\"buffers\":[{\"byteLength\":36,\"uri\":\"x.bin\"}],\"bufferViews\":[{\"buffer\":0,\"byteLength\":36}],"
                + "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"}]}");
            Assert.Equal("A file of the model is missing: x.bin", Assert.Throws<AvisoError>(() => Gltf.Lee(f, d)).Message);
        }
    }
}
