using System.Text.Json;

namespace RalleNo.Tests;

public class AligeraMallaTests
{
    // Una rejilla de lado×lado cuadrados (2 triángulos cada uno), ondulada, en <modelo>/gltf/m.gltf + m.bin;
    // «primitivas» copias de la rejilla, cada una su primitiva.
    internal static string Rejilla(int lado, int primitivas = 1, string dirModelo = null)
    {
        string dir = Path.Combine(dirModelo ?? Path.Combine(Entorno.Datos, "malla-" + Guid.NewGuid().ToString("N")), "gltf");
        Directory.CreateDirectory(dir);
        var bin = new MemoryStream();
        int n = lado + 1;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                foreach (float f in new[] { x, (float)Math.Sin(x * 0.3) * (float)Math.Cos(y * 0.3), y })
                    bin.Write(BitConverter.GetBytes(f), 0, 4);
        int bytesPos = (int)bin.Length;
        for (int y = 0; y < lado; y++)
            for (int x = 0; x < lado; x++)
                foreach (int i in new[] { y * n + x, (y + 1) * n + x, y * n + x + 1, y * n + x + 1, (y + 1) * n + x, (y + 1) * n + x + 1 })
                    bin.Write(BitConverter.GetBytes((uint)i), 0, 4);
        File.WriteAllBytes(Path.Combine(dir, "m.bin"), bin.ToArray());
        int indices = lado * lado * 6;
        string prims = string.Join(",", Enumerable.Repeat("""{"attributes":{"POSITION":0},"indices":1,"material":0}""", primitivas));
        string gltf = Path.Combine(dir, "m.gltf");
        File.WriteAllText(gltf, $$"""
            {"asset":{"version":"2.0"},"scene":0,"scenes":[{"nodes":[0]}],"nodes":[{"mesh":0}],
             "meshes":[{"primitives":[{{prims}}]}],
             "materials":[{"pbrMetallicRoughness":{"baseColorTexture":{"index":0} } }],
             "textures":[{"source":0}],"images":[{"uri":"t.png"}],
             "buffers":[{"uri":"m.bin","byteLength":{{bin.Length}}}],
             "bufferViews":[{"buffer":0,"byteLength":{{bytesPos}}},{"buffer":0,"byteOffset":{{bytesPos}},"byteLength":{{indices * 4}}}],
             "accessors":[{"bufferView":0,"componentType":5126,"count":{{n * n}},"type":"VEC3","min":[0,-1,0],"max":[{{lado}},1,{{lado}}]},
                          {"bufferView":1,"componentType":5125,"count":{{indices}},"type":"SCALAR"}]}
            """);
        return gltf;
    }

    private static string DirModelo(string gltf) => Path.GetDirectoryName(Path.GetDirectoryName(gltf));

    [Fact]
    public void AligeraConElPerfilDeSketchUpYLaSegundaVezYaEstabaHecho()
    {
        Assert.True(AligeraMalla.Disponible);
        string gltf = Rejilla(40);
        var avance = new List<int>();

        var r = AligeraMalla.Aligerar(gltf, progreso: avance.Add);

        Assert.True(r.Aligerado, r.Motivo);
        Assert.Equal(3200, r.Originales);
        Assert.InRange(r.Finales, 1, 1600);
        Assert.Equal(100, avance.Last());
        string dir = Path.Combine(DirModelo(gltf), AligeraMalla.SketchUp.Subcarpeta);
        using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "lite.gltf"))))
        {
            var raiz = doc.RootElement;
            Assert.Equal("../gltf/t.png", raiz.GetProperty("images")[0].GetProperty("uri").GetString());
            Assert.Equal("../gltf/m.bin", raiz.GetProperty("buffers")[0].GetProperty("uri").GetString());
            int acc = raiz.GetProperty("meshes")[0].GetProperty("primitives")[0].GetProperty("indices").GetInt32();
            Assert.Equal(r.Finales * 3, raiz.GetProperty("accessors")[acc].GetProperty("count").GetInt64());
            Assert.Equal(r.Finales * 12, new FileInfo(Path.Combine(dir, "lite.bin")).Length);
        }
        Assert.True(AligeraMalla.MarcadorVigente(DirModelo(gltf)));

        var otra = AligeraMalla.Aligerar(gltf);
        Assert.Equal("ya estaba hecho", otra.Motivo);
        Assert.True(otra.Aligerado);
        Assert.Equal(r.Finales, otra.Finales);
    }

    [Fact]
    public async Task ElGlbParaSketchUpLlevaLaGeometriaLigeraSoloConElAjuste()
    {
        try
        {
            foreach (bool ajuste in new[] { true, false })
            {
                // Un GLB ya bajado al que le faltan los extras de SketchUp: Descargas los hace (texturas reducidas,
                // mapas PBR y, con el ajuste, la geometría ligera), cada uno con su marcador.
                string codigo = "MALLA" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                var r = new Resuelto(codigo, "ric-" + codigo, "Malla", "", "m.max", "corona");
                string dir = Resolver.DirModelo(codigo, r.Titulo);
                Rejilla(40, dirModelo: dir);
                Directory.CreateDirectory(Path.Combine(dir, "glb"));
                File.WriteAllText(Path.Combine(dir, "glb", "m.glb"), "glTF");
                File.WriteAllText(Path.Combine(dir, Descargas.MarcadorListo("glb")), "glb/m.glb");
                Assert.Equal(200, (await ServidorPrueba.Api("POST", "/api/ajustes", "{\"sketchup_ligero\":" + (ajuste ? "true" : "false") + "}")).Estado);

                var d = Descargas.Iniciar(r, "Malla", "glb", "SketchUp", extrasSketchUp: true);
                await d.Tarea;

                Assert.Equal("listo", d.Estado);
                Assert.True(ReduceTexturas.MarcadorVigente(dir));
                Assert.True(File.Exists(SeparaPbr.Marcador(dir)));
                Assert.Equal(ajuste, File.Exists(Path.Combine(dir, AligeraMalla.SketchUp.Subcarpeta, "lite.gltf")));
                Assert.Equal(ajuste, AligeraMalla.MarcadorVigente(dir));
            }
        }
        finally { await ServidorPrueba.Api("POST", "/api/ajustes", "{\"sketchup_ligero\":true}"); }
    }

    [Fact]
    public async Task ElEnvioARevitMandaLiteGltfYAvisaDelAvance()
    {
        string gltf = Rejilla(360);   // 259 200 triángulos: más que el tope de Revit
        var avance = new List<int>();

        string ruta = await PuenteRevit.RutaParaEnviarAsync(gltf, "PRUEBA", avance.Add, CancellationToken.None);

        Assert.Equal(Path.Combine(DirModelo(gltf), PuenteRevit.PerfilAligerado.Subcarpeta, "lite.gltf"), ruta);
        Assert.Equal(100, avance.Last());
        using var doc = JsonDocument.Parse(File.ReadAllText(ruta));
        int acc = doc.RootElement.GetProperty("meshes")[0].GetProperty("primitives")[0].GetProperty("indices").GetInt32();
        Assert.InRange(doc.RootElement.GetProperty("accessors")[acc].GetProperty("count").GetInt64(), 3, PuenteRevit.Tope * 3L);
    }

    [Fact]
    public void UnaMallaBajoElTopeSeDejaComoEsta()
    {
        string gltf = Rejilla(10);
        var perfil = new AligeraMalla.Perfil("bajo", 1000, 1.0, true);

        var r = AligeraMalla.Aligerar(gltf, perfil: perfil);

        Assert.False(r.Aligerado);
        Assert.Equal(200, r.Finales);
        Assert.False(File.Exists(Path.Combine(DirModelo(gltf), perfil.Subcarpeta, "lite.gltf")));
        Assert.Equal("ya estaba hecho", AligeraMalla.Aligerar(gltf, perfil: perfil).Motivo);
    }

    [Fact]
    public void ElMarcadorCaducaAlCambiarElTope()
    {
        string gltf = Rejilla(40);
        var r1 = AligeraMalla.Aligerar(gltf, perfil: new AligeraMalla.Perfil("revit", 1000, 1.0, true));
        Assert.True(r1.TopeAplicado);
        Assert.InRange(r1.Finales, 1, 1000);

        var r2 = AligeraMalla.Aligerar(gltf, perfil: new AligeraMalla.Perfil("revit", 300, 1.0, true));

        Assert.NotEqual("ya estaba hecho", r2.Motivo);
        Assert.InRange(r2.Finales, 1, 300);
    }

    [Fact]
    public void CancelarParaElAligerado()
    {
        string gltf = Rejilla(20, primitivas: 3);
        using var cts = new CancellationTokenSource();

        Assert.ThrowsAny<OperationCanceledException>(() =>
            AligeraMalla.Aligerar(gltf, ct: cts.Token, progreso: _ => cts.Cancel()));

        string dir = Path.Combine(DirModelo(gltf), AligeraMalla.SketchUp.Subcarpeta);
        Assert.False(File.Exists(Path.Combine(dir, "lite.gltf")));
        Assert.False(File.Exists(Path.Combine(dir, "_HECHO")));
    }
}
