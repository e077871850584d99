using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;

namespace Obradex
{
    // Aspecto automático del material.
    internal static class Apariencia
    {
        /// <summary>
        /// Holds the last failure text for callers; this class never writes to it.
        /// </summary>
        private static string ultimoError = "";
        public static string UltimoError { get { return ultimoError; } }

        // Un recurso de aspecto de la librería: el Generic si lo hay; si no,
        // el primero que aparezca.
        private static Asset PartidaLibreria(UIApplication app)
        {
            Asset primero = null;
            // Returns on the first name matching generic in English or Spanish, lowercased;
            // otherwise falls back to the first asset seen, or null when the library lists none.
            foreach (Asset a in app.Application.GetAssets(AssetType.Appearance))
            {
                if (primero == null) primero = a;
                string n = (a.Name ?? "").ToLowerInvariant();
                if (n == "generic" || n == "genérico" || n == "generico") return a;
            }
            return primero;
        }

        // Un aspecto de partida DENTRO del proyecto: uno con generic_diffuse
        // que no sea de los nuestros (los que empiezan por 3dskyhub). A falta
        // de otro, el primero que haya.
        private static AppearanceAssetElement PartidaDoc(Autodesk.Revit.DB.Document doc)
        {
            AppearanceAssetElement primero = null;
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement)))
            {
                AppearanceAssetElement a = e as AppearanceAssetElement;
                // The fallback is the first element found even if it lacks generic_diffuse or is
                // one of ours, so the edit scope can still throw later.
                if (primero == null) primero = a;
                try
                {
                    Asset r = a.GetRenderingAsset();
                    if (r != null && r.FindByName("generic_diffuse") != null
                        && !((a.Name ?? "").StartsWith("3dskyhub")))
                        return a;
                }
                catch { }
            }
            return primero;
        }

        // La apariencia nace de un aspecto de partida del documento o, si no
        // lo hay, de un recurso de la librería, y se le ponen color, brillo y
        // transparencia del material.
        public static bool Asigna(UIApplication app, Autodesk.Revit.DB.Document doc,
            ElementId matId, GMaterial gm, Color color, SinDialogos sin)
        {
            Autodesk.Revit.DB.Material rm = doc.GetElement(matId) as Autodesk.Revit.DB.Material;
            if (rm == null) return false;
            string nombre = rm.Name;

            // Nothing sets this, so a successful call always returns false.
            bool conTextura = false;
            using (Transaction t = new Transaction(doc, "3dskyhub: appearance"))
            {
                // Failure-handling options must be set before Start to take effect on this
                // transaction.
                Importador.Opciones(t, sin);
                t.Start();
                try
                {
                    AppearanceAssetElement aa;
                    AppearanceAssetElement partida = PartidaDoc(doc);
                    // Revit rechaza un nombre que ya lleva otra apariencia: se numera como los materiales.
                    string libre = nombre; int k = 2;
                    while (AppearanceAssetElement.GetAppearanceAssetElementByName(doc, libre) != null) libre = nombre + " (" + k++ + ")";
                    if (partida != null)
                    {
                        // The duplicate takes the material's name, or the first free numbered form.
                        aa = partida.Duplicate(libre);
                    }
                    else
                    {
                        Asset genericoLib = PartidaLibreria(app);
                        if (genericoLib == null) throw new InvalidOperationException("no hay ningun recurso de aspecto de partida");
                        aa = AppearanceAssetElement.Create(doc, libre, genericoLib);
                    }
                    // The link is made before editing so the material already points at the new
                    // asset when the edit scope commits.
                    rm.AppearanceAssetId = aa.Id;

                    using (AppearanceAssetEditScope se = new AppearanceAssetEditScope(doc))
                    {
                        Asset asset = se.Start(aa.Id);
                        // El color del difuso es el color pedido.
                        AssetProperty difuso = asset.FindByName("generic_diffuse");
                        if (difuso == null) throw new InvalidOperationException("el recurso no tiene generic_diffuse");
                        AssetPropertyDoubleArray4d rgba = difuso as AssetPropertyDoubleArray4d;
                        // A diffuse property that is not an RGBA array keeps its old value without
                        // error.
                        if (rgba != null) rgba.SetValueAsColor(color);

                        // El brillo sale del acabado: 1 - rugosidad.
                        SetDouble(asset, "generic_glossiness",
                                  Math.Max(0f, Math.Min(1f, 1f - gm.Rough)));

                        // Transparencia = 1 - opacidad con traslucido.
                        SetDouble(asset, "generic_transparency", Materiales.Transparencia(gm));

                        // The edit scope must commit inside the open transaction, before t.Commit,
                        // or the asset changes are lost.
                        se.Commit(true);
                    }

                    if (t.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("transaccion de aspecto rechazada");
                    return conTextura;
                }
                catch (Exception)
                {
                    // Rolls back only a transaction still open, then rethrows so the caller sees
                    // the original error.
                    try { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
                    throw;
                }
            }
        }

        // Establecer un double nombrado del asset (brillo, transparencia) sin
        // reventar si el tipo o el nombre no estan en este asset.
        private static void SetDouble(Asset a, string nombre, double v)
        {
            try
            {
                AssetPropertyDouble p = a.FindByName(nombre) as AssetPropertyDouble;
                // A missing name or a property of another type is silently ignored.
                if (p != null) p.Value = v;
            }
            catch { }
        }
    }
}
