using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Obradex;

namespace Obradex.Tests
{
    public class ImportacionTests
    {
        public ImportacionTests() { _ = Entorno.Datos; }

        static readonly float[] Seis = { 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 1, 0, 1, 0, 1, 1 };

        /// <summary>Tres triángulos: uno indexado con la tela (textura roja incrustada), dos sin índices con el metal.</summary>
        static string Silla()
        {
            string png = Convert.ToBase64String(Entorno.Png(System.Drawing.Color.FromArgb(255, 0, 0)));
            return Entorno.Gltf(Path.Combine(Entorno.Carpeta("silla"), "silla.gltf"), Seis, new ushort[] { 0, 1, 2 },
                "[{\"attributes\":{\"POSITION\":0},\"indices\":1,\"material\":0},{\"attributes\":{\"POSITION\":0},\"material\":1}]",
                extra: ",\"materials\":[{\"name\":\"Tela\",\"pbrMetallicRoughness\":{\"baseColorTexture\":{\"index\":0}}},"
                    + "{\"name\":\"Metal\",\"pbrMetallicRoughness\":{\"baseColorFactor\":[0.5,0.5,0.5,1],\"metallicFactor\":1,\"roughnessFactor\":0.2}}]"
                    + ",\"textures\":[{\"source\":0}],\"images\":[{\"uri\":\"data:image/png;base64," + png + "\"}]");
        }

        static Resultado Importa(UIApplication app, string id, string file, string categoria = "") =>
            Importador.Importa(app, Entorno.Orden(id, file, categoria), pct => { });

        [Fact]
        public void Importa_ColocaUnaInstanciaConSusMateriales()
        {
            var app = Entorno.Revit();
            var doc = app.ActiveUIDocument.Document;
            Resultado r = Importa(app, "77", Silla());

            Assert.Equal(1, r.Objetos);
            Assert.Equal(2, r.Materiales);
            Assert.Equal(1, r.Encontradas);
            Assert.Empty(r.Faltan);
            Assert.True(File.Exists(Path.Combine(Entorno.Datos, "cache_revit", "77", "imagen0.png")));

            var mats = Entorno.De<Material>(doc);
            Assert.Equal(new[] { "3dskyhub Silla - Tela", "3dskyhub Silla - Metal" }, mats.Select(m => m.Name));
            Assert.Equal(255, mats[0].Color.Red);
            Assert.Equal(0, mats[0].Color.Green);
            Assert.Equal(188, mats[1].Color.Red);
            Assert.Equal(102, mats[1].Shininess);
            var aspecto = (AppearanceAssetElement)doc.GetElement(mats[0].AppearanceAssetId);
            Assert.Equal(255, ((AssetPropertyDoubleArray4d)aspecto.GetRenderingAsset().FindByName("generic_diffuse")).GetValueAsColor().Red);

            var tipo = Entorno.De<DirectShapeType>(doc).Single();
            Assert.Equal("Silla", tipo.Name);
            Assert.Equal("3dskyhub:77", tipo.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK).AsString());
            var caras = ((Mesh)tipo.Forma.Single()).Caras;
            Assert.Equal(new[] { mats[0].Id, mats[1].Id, mats[1].Id }, caras.Select(c => c.MaterialId));

            var ds = Entorno.De<DirectShape>(doc).Single();
            Assert.Equal(("3dskyhub", "77", "Silla"), (ds.ApplicationId, ds.ApplicationDataId, ds.Name));
            Assert.Equal(tipo.Id, ds.TypeId);
            Assert.Equal(new ElementId(BuiltInCategory.OST_Furniture), ds.CategoryId);
            Assert.Equal(10, ds.Transformacion.Origin.Z);   // al nivel más próximo a cota cero
            Assert.Equal(new[] { ds.Id }, app.ActiveUIDocument.Selection.GetElementIds());

            Programa.Actualiza(app, true);
            Assert.Equal(1, Programa.Objetos);
        }

        [Fact]
        public void Importa_DaSuAparienciaAunqueOtraLleveYaSuNombre()
        {
            var app = Entorno.Revit();
            var doc = app.ActiveUIDocument.Document;
            // La apariencia que dejó un material ya borrado, con el nombre que toma el nuevo.
            AppearanceAssetElement.Create(doc, "3dskyhub Silla - Tela", app.Application.GetAssets(AssetType.Appearance)[0]);
            Importa(app, "78", Silla());
            var aspecto = (AppearanceAssetElement)doc.GetElement(Entorno.De<Material>(doc)[0].AppearanceAssetId);
            Assert.Equal("3dskyhub Silla - Tela (2)", aspecto.Name);
            Assert.Equal(255, ((AssetPropertyDoubleArray4d)aspecto.GetRenderingAsset().FindByName("generic_diffuse")).GetValueAsColor().Red);
        }

        [Fact]
        public void Importa_LaSegundaVezReusaElTipoPorSuMarca()
        {
            var app = Entorno.Revit();
            var doc = app.ActiveUIDocument.Document;
            string f = Silla();
            Importa(app, "5", f);
            Assert.Equal(1, Importa(app, "5", f).Objetos);
            Assert.Equal(2, Entorno.De<DirectShape>(doc).Count);
            Assert.Single(Entorno.De<DirectShapeType>(doc));
            Assert.Equal(2, Entorno.De<Material>(doc).Count);
        }

        [Fact]
        public void Importa_RechazaElModeloConDemasiadosTriangulosSinTocarElDocumento()
        {
            var app = Entorno.Revit();
            var doc = app.ActiveUIDocument.Document;
            string f = Path.Combine(Entorno.Carpeta("grande"), "grande.gltf");
            File.WriteAllText(f, "{\"asset\":{\"version\":\"2.0\"},\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}],"
                + "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}],"
                + "\"buffers\":[{\"byteLength\":12000006,\"uri\":\"grande.bin\"}],\"bufferViews\":[{\"buffer\":0,\"byteLength\":12000006}],"
                + "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"},"
                + "{\"bufferView\":0,\"componentType\":5123,\"count\":6000003,\"type\":\"SCALAR\"}]}");
            int antes = Entorno.De<Element>(doc).Count;
            var e = Assert.Throws<AvisoError>(() => Importa(app, "g", f));
            Assert.StartsWith("The model is too heavy for Revit (", e.Message);
            Assert.Equal(antes, Entorno.De<Element>(doc).Count);
        }

        [Fact]
        public void Importa_EligeLaCategoriaYCaeEnModelosGenericos()
        {
            var app = Entorno.Revit();
            var doc = app.ActiveUIDocument.Document;
            string f = Silla();
            Importa(app, "c1", f, "Desk lamp");
            doc.CategoriasDirectShape.Remove(BuiltInCategory.OST_LightingFixtures);
            Importa(app, "c2", f, "Desk lamp");
            Assert.Equal(new[] { new ElementId(BuiltInCategory.OST_LightingFixtures), new ElementId(BuiltInCategory.OST_GenericModel) },
                Entorno.De<DirectShape>(doc).Select(d => d.CategoryId));
            doc.CategoriasDirectShape.Clear();
            Assert.Equal("This project cannot hold imported models.", Assert.Throws<AvisoError>(() => Importa(app, "c3", f)).Message);
        }
    }
}
