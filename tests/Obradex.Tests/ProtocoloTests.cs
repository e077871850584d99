using System.Collections.Generic;
using System.Text;
using Obradex;

namespace Obradex.Tests
{
    public class ProtocoloTests
    {
        static void Parsea(string t, out string orden, out Dictionary<string, string> c)
        {
            var b = Encoding.UTF8.GetBytes(t);
            Protocolo.Parsea(b, b.Length, out orden, out c);
        }

        [Fact]
        public void Parsea_LeeLaOrdenYLosCamposHastaEnd()
        {
            Parsea("VELBEREX 1 enqueue\r\n id =a b \nsin igual\n=x\nid=7\nEND\ntras=1\n", out var orden, out var c);
            Assert.Equal("ENQUEUE", orden);
            Assert.Equal("7", c["id"]);            // la última gana; la clave se recorta
            Assert.Single(c);                       // sin '=', '=' al principio y tras END no cuentan
            Parsea("OTRO 1 PING\nEND\n", out orden, out c);
            Assert.Equal("", orden);
            Parsea("VELBEREX PING\nEND\n", out orden, out c);
            Assert.Equal("", orden);
        }

        [Fact]
        public void ValidaRutas_RechazaRedYRutasSinLetraDeUnidad()
        {
            var c = new Dictionary<string, string> { { "thumb", "//srv/t.png" } };
            Assert.Equal("ruta de red no permitida en file", Protocolo.ValidaRutas(c, @"\\srv\m.glb"));
            Assert.Equal("ruta de red no permitida en thumb", Protocolo.ValidaRutas(c, "/a/m.glb"));
            c.Clear();
            Assert.Equal("file debe ser una ruta absoluta", Protocolo.ValidaRutas(c, "m.glb"));
            Assert.Equal("file debe ser una ruta absoluta", Protocolo.ValidaRutas(c, "/tmp/a/m.glb"));
            Assert.Equal("file debe ser una ruta absoluta", Protocolo.ValidaRutas(c, ""));
        }

        [Fact]
        public void JsonEscribe_SoloDiccionariosComoObjetos()
        {
            var d = new Dictionary<string, object>
            {
                { "s", "a\"b\\c\n\u0001" }, { "n", 3 }, { "l", 5L }, { "x", 0.5 }, { "nan", double.NaN },
                { "b", false }, { "nada", null }, { "lista", new List<object> { "g", 1 } },
                { "dic", new Dictionary<string, object> { { "k", true } } },
                { "texto", new Dictionary<string, string> { { "a", "b" } } },
            };
            Assert.Equal("{\"s\":\"a\\\"b\\\\c\\n\\u0001\",\"n\":3,\"l\":5,\"x\":0.5,\"nan\":null,\"b\":false,\"nada\":null,"
                + "\"lista\":[\"g\",1],\"dic\":{\"k\":true},\"texto\":[\"[a, b]\"]}", Json.Escribe(d));
        }

        [Fact]
        public void JsonLeeObjetoPlano_ValoresComoTextoYAnidadosFuera()
        {
            var r = Json.LeeObjetoPlano("\uFEFF { \"a\":\"x\\n\\u0041\", \"n\":-2.5, \"b\":true, \"z\":null, \"o\":{\"q\":[1,\"]\"]}, \"l\":[2] }");
            Assert.Equal(new Dictionary<string, string> { { "a", "x\nA" }, { "n", "-2.5" }, { "b", "true" } }, r);
            Assert.Empty(Json.LeeObjetoPlano("{}"));
            Assert.Null(Json.LeeObjetoPlano("[1]"));
            Assert.Null(Json.LeeObjetoPlano("{\"a\":1"));
            Assert.Null(Json.LeeObjetoPlano("{\"a\" 1}"));
        }
    }
}
