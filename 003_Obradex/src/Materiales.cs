// Materiales y apariencias de Revit.
//
// Cada material lleva el color medio: el color base multiplicado por el
// color medio de la textura, si la hay.
//
// Los materiales van en su propia transacción; la apariencia se asigna
// después, y un fallo ahí solo se anota en el registro.

using System;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Color = Autodesk.Revit.DB.Color;

namespace Obradex
{
    internal static class Materiales
    {
        public const bool TEXTURAS = false;

        /// <summary>
        /// Crea un material por cada uno del modelo y le asigna la apariencia.
        /// </summary>
        public static ElementId[] Crea(UIApplication app, Document doc, GModelo g, string id, string nombre, SinDialogos sin, Resultado res, Action<double> progreso)
        {
            // The ids match the model's material order one to one; the geometry uses this order to
            // assign materials.
            ElementId[] ids = new ElementId[g.Materiales.Count];

            // Existing names are loaded up front so every new material gets a unique name, also
            // among the ones made in this loop.
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(Material)))
                usados.Add(e.Name);

            Color[] cols = new Color[ids.Length];
            // Average colours are worked out before the transaction, since reading texture images
            // is slow and changes nothing in the document.
            for (int i = 0; i < ids.Length; i++)
                cols[i] = ColorMedio(g.Materiales[i]);

            // Los materiales y su color van en su propia transacción, así
            // una textura que no se acabe de aplicar no anula los
            // materiales ya hechos.
            using (Transaction t = new Transaction(doc, "3dskyhub: materials"))
            {
                Importador.Opciones(t, sin);
                t.Start();
                try
                {
                    for (int i = 0; i < ids.Length; i++)
                    {
                        GMaterial gm = g.Materiales[i];
                        string n = "3dskyhub " + nombre + " - " + Limpia(gm.Nombre);
                        // The name is cut before numbering, so a suffix such as " (2)" can take it
                        // past 120 characters.
                        if (n.Length > 120) n = n.Substring(0, 120);
                        string final = n; int k = 2;
                        while (usados.Contains(final)) final = n + " (" + k++ + ")";
                        usados.Add(final);

                        ElementId mid = Material.Create(doc, final);
                        Material m = doc.GetElement(mid) as Material;
                        m.Color = cols[i];
                        double tra = Transparencia(gm);
                        m.Transparency = (int)Math.Round(tra * 100);
                        // Shininess uses a 0–128 scale; a rough value of 0.2 gives 102 when
                        // metallic and 61 when not.
                        m.Shininess = (int)Math.Round((1f - Math.Min(1f, gm.Rough)) * 128 * (gm.Metal > 0.5f ? 1.0 : 0.6));
                        // Roughness above 1 is held at 1, giving smoothness 0 rather than a
                        // negative value.
                        m.Smoothness = (int)Math.Round((1f - Math.Min(1f, gm.Rough)) * 100);
                        ids[i] = mid;
                        // Progress goes from 25 to 40 across the materials; Max avoids dividing by
                        // zero when there are none.
                        progreso(25d + 15d * (i + 1) / Math.Max(1, ids.Length));
                    }
                    if (t.Commit() != TransactionStatus.Committed)
                        throw new AvisoError("Revit rejected the materials" + (sin.Motivo.Length > 0 ? ": " + sin.Motivo : "."));
                }
                catch
                {
                    try { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
                    throw;
                }
            }

            for (int i = 0; i < ids.Length; i++)
            {
                GMaterial gm = g.Materiales[i];
                try
                {
                    // Appearances are assigned after the commit, so a failure here only leaves a
                    // material with its plain colour.
                    bool hecho = Apariencia.Asigna(app, doc, ids[i], gm, cols[i], sin);
                    if (hecho || gm.Textura != null) res.Encontradas++;
                }
                catch (Exception ex)
                {
                    Registro.Log("textura no aplicada a '" + gm.Nombre + "': " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            res.Materiales = ids.Length;
            return ids;
        }

        /// <summary>Sin los caracteres que Revit no acepta en nombres.</summary>
        public static string Limpia(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in s ?? "") sb.Append("{}[]|;<>?`~\\:\"".IndexOf(c) >= 0 || c < 32 ? '_' : c);
            return sb.ToString().Trim();
        }

        // ---- Transparencia --------------------------------------------------
        // La transmisión cuenta como transparencia. Tope en 0,95.

        /// <summary>De 0 (opaco) a 0,95 (casi transparente).</summary>
        public static double Transparencia(GMaterial g)
        {
            double opacidad = g.A;
            // Transmission 1 caps opacity at 0.1, that is transparency 0.9.
            if (g.Transmision > 0) opacidad = Math.Min(opacidad, 1.0 - 0.9 * g.Transmision);
            if (!g.Mezcla && g.Transmision <= 0) opacidad = 1.0; // alfa de la máscara, no transparencia
            // Limited to 0–0.95; the caller turns this into 0–95 percent.
            return Math.Max(0.0, Math.Min(0.95, 1.0 - opacidad));
        }

        // ---- Color medio: lineal -> sRGB -> byte ----------------------------
        // Los canales vienen linealizados del archivo. Con textura se
        // multiplica por el color medio de la imagen.

        static int Byte(double lineal)
        {
            double c = Math.Max(0.0, Math.Min(1.0, lineal));
            // The standard sRGB transfer: linear 0.5 gives about 0.735, which is byte 188.
            double s = c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1.0 / 2.4) - 0.055;
            return (int)Math.Round(Math.Max(0.0, Math.Min(1.0, s)) * 255);
        }

        public static Color ColorMedio(GMaterial g)
        {
            int ir = Byte(g.R), ig = Byte(g.G), ib = Byte(g.B);
            if (g.Textura != null)
            {
                try
                {
                    double mr, mg, mb;
                    MedioTextura(g.Textura, out mr, out mg, out mb);
                    // The texture mean is in 0–1, so it scales the base byte; base 200 with a mean
                    // of 0.5 gives 100.
                    ir = (int)Math.Round(mr * ir);
                    ig = (int)Math.Round(mg * ig);
                    ib = (int)Math.Round(mb * ib);
                }
                catch { }
            }
            return new Color((byte)Math.Max(0, Math.Min(255, ir)), (byte)Math.Max(0, Math.Min(255, ig)), (byte)Math.Max(0, Math.Min(255, ib)));
        }

        /// <summary>Media de la imagen reducida a 16×16, de 0 a 1 por canal.</summary>
        static void MedioTextura(string ruta, out double r, out double g, out double b)
        {
            using (Bitmap o = new Bitmap(ruta))
            using (Bitmap b16 = new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics gr = Graphics.FromImage(b16))
                {
                    gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    gr.DrawImage(o, new System.Drawing.Rectangle(0, 0, 16, 16));
                }
                double sr = 0, sv = 0, sa = 0;
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        System.Drawing.Color c = b16.GetPixel(x, y);
                        sr += c.R; sv += c.G; sa += c.B;
                    }
                // 256 pixels times 255 levels turns the sum into a mean from 0 to 1; alpha is not
                // included.
                r = sr / 256.0 / 255.0;
                g = sv / 256.0 / 255.0;
                b = sa / 256.0 / 255.0;
            }
        }
    }
}
