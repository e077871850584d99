using System.IO;
using Obradex;

namespace Obradex.Tests
{
    public class MaterialesTests
    {
        public MaterialesTests() { _ = Entorno.Datos; }

        [Fact]
        public void Transparencia_SoloConMezclaOTransmisionYConTope()
        {
            Assert.Equal(0, Materiales.Transparencia(new GMaterial { A = 0.3 }));                     // máscara: opaco
            Assert.Equal(0.7, Materiales.Transparencia(new GMaterial { A = 0.3, Mezcla = true }), 9);
            Assert.Equal(0.9, Materiales.Transparencia(new GMaterial { Transmision = 1 }), 9);
            Assert.Equal(0.95, Materiales.Transparencia(new GMaterial { A = 0, Mezcla = true }), 9);
        }

        [Fact]
        public void ColorMedio_PasaASrgbYMultiplicaPorLaTextura()
        {
            var c = Materiales.ColorMedio(new GMaterial { R = 0.5, G = 0, B = 1 });
            Assert.Equal((188, 0, 255), ((int)c.Red, (int)c.Green, (int)c.Blue));
            string png = Path.Combine(Entorno.Carpeta("color"), "rojo.png");
            File.WriteAllBytes(png, Entorno.Png(System.Drawing.Color.FromArgb(255, 0, 0)));
            c = Materiales.ColorMedio(new GMaterial { R = 0.5, G = 0.5, B = 0.5, Textura = png });
            Assert.Equal((188, 0, 0), ((int)c.Red, (int)c.Green, (int)c.Blue));
        }
    }
}
