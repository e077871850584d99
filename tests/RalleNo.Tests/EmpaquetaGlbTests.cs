using System.Text;
using System.Text.Json;

namespace RalleNo.Tests;

public class EmpaquetaGlbTests
{
    [Fact]
    public void EmpaquetaBuffersEImagenesEnUnGlbYSustituyeLaQueFalta()
    {
        string dir = Path.Combine(Entorno.Datos, "glb-" + Guid.NewGuid().ToString("N"), "gltf");
        Directory.CreateDirectory(dir);
        byte[] bin = Enumerable.Range(0, 10).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(dir, "m.bin"), bin);
        byte[] jpg = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };
        File.WriteAllBytes(Path.Combine(dir, "t.jpg"), jpg);
        // Una imagen en una carpeta hermana queda fuera de la del modelo.
        Directory.CreateDirectory(Path.Combine(dir, "..", "otra"));
        File.WriteAllBytes(Path.Combine(dir, "..", "otra", "t.jpg"), jpg);
        string gltf = Path.Combine(dir, "m.gltf");
        File.WriteAllText(gltf, """
            {"asset":{"version":"2.0"},
             "buffers":[{"uri":"m.bin","byteLength":10}],
             "bufferViews":[{"buffer":0,"byteOffset":2,"byteLength":8}],
             "images":[{"uri":"t.jpg"},{"uri":"falta.png"},{"uri":"../otra/t.jpg"}]}
            """);
        string glb = Path.Combine(dir, "m.glb");

        var r = EmpaquetaGlb.Empaquetar(gltf, glb);

        byte[] b = File.ReadAllBytes(glb);
        Assert.Equal(b.Length, r.Bytes);
        Assert.Equal("glTF", Encoding.ASCII.GetString(b, 0, 4));
        Assert.Equal(b.Length, BitConverter.ToInt32(b, 8));
        int lenJson = BitConverter.ToInt32(b, 12);
        using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(b, 20, lenJson).TrimEnd(' '));
        var raiz = doc.RootElement;
        Assert.Equal(1, raiz.GetProperty("buffers").GetArrayLength());
        Assert.False(raiz.GetProperty("buffers")[0].TryGetProperty("uri", out _));
        int binIni = 20 + lenJson + 8;
        var vistas = raiz.GetProperty("bufferViews");
        // La vista del buffer sigue apuntando a sus mismos bytes dentro del BIN.
        var v0 = vistas[0];
        Assert.Equal(bin.Skip(2).ToArray(), b.Skip(binIni + v0.GetProperty("byteOffset").GetInt32()).Take(8).ToArray());
        // La imagen presente va entera; la que falta y la de fuera pasan a PNG.
        var imgs = raiz.GetProperty("images");
        var vi = vistas[imgs[0].GetProperty("bufferView").GetInt32()];
        Assert.Equal(jpg, b.Skip(binIni + vi.GetProperty("byteOffset").GetInt32()).Take(vi.GetProperty("byteLength").GetInt32()).ToArray());
        Assert.Equal("image/jpeg", imgs[0].GetProperty("mimeType").GetString());
        Assert.Equal("image/png", imgs[1].GetProperty("mimeType").GetString());
        Assert.Equal("image/png", imgs[2].GetProperty("mimeType").GetString());
        Assert.Equal(3, r.Imagenes);
        Assert.Equal(2, r.Sustituidas);
    }

    [Fact]
    public void UnBufferQueFaltaEsError()
    {
        string dir = Path.Combine(Entorno.Datos, "glb-" + Guid.NewGuid().ToString("N"), "gltf");
        Directory.CreateDirectory(dir);
        string gltf = Path.Combine(dir, "m.gltf");
        File.WriteAllText(gltf, """{"asset":{"version":"2.0"},"buffers":[{"uri":"no.bin","byteLength":4}]}""");
        Assert.Throws<FileNotFoundException>(() => EmpaquetaGlb.Empaquetar(gltf, Path.Combine(dir, "m.glb")));
        Assert.False(File.Exists(Path.Combine(dir, "m.glb")));
    }
}
