// Colocación del modelo en el documento abierto.
//
// Todo se hace con DirectShape, en su categoría real (mobiliario, plantas,
// luminarias o aparatos sanitarios según lo indique la web). El tipo guarda las
// mallas y los materiales; cada modelo entera es una instancia suya con
// nombre propio, así que en las listas de Revit el modelo se ve.
//
// El modelo se deja en la vista activa. El diseñador luego lo coloca
// donde le interesa con las herramientas habituales de Revit; por eso el
// modelo lleva el nombre de la ficha y queda en la selección.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Obradex
{
    /// <summary>Borra las advertencias; si hay errores, anota el primero y anula la transacción.</summary>
    internal sealed class SinDialogos : IFailuresPreprocessor
    {
        public string Motivo = "";

        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            try
            {
                IList<FailureMessageAccessor> f = fa.GetFailureMessages();
                bool error = false;
                foreach (FailureMessageAccessor m in f)
                {
                    if (m.GetSeverity() == FailureSeverity.Warning)
                    {
                        fa.DeleteWarning(m);
                        continue;
                    }
                    error = true;
                    if (Motivo.Length == 0) Motivo = m.GetDescriptionText();
                }
                // Any non-warning failure rolls the whole transaction back; only the first
                // description is kept, so the message shown names one cause even when several
                // fail.
                return error ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
            catch
            {
                // If reading the failures throws, the safe course is to undo rather than let an
                // unknown state commit.
                return FailureProcessingResult.ProceedWithRollBack;
            }
        }
    }

    internal static class Importador
    {
        /// <summary>Más de eso no entra al proyecto; se rechaza antes de crear nada.</summary>
        public const int MaxTriangulos = 2000000;
        /// <summary>Un metro son 3,280839895013123 pies; las coordenadas internas van en pies.</summary>
        public const double Pie = 3.280839895013123;

        /// <summary>
        /// El nombre que verá el diseñador en las listas de Revit. Solo caracteres
        /// que un nombre de tipo acepta, sin el sufijo " #123" que ponemos.
        /// </summary>
        private static string NombreLimpio(string n)
        {
            n = (n ?? "").Trim();
            // The suffix is cut only when " #" is not at the start, so a name that begins with "
            // #" after trimming keeps it.
            int i = n.IndexOf(" #", StringComparison.Ordinal);
            if (i > 0) n = n.Substring(0, i).Trim();
            StringBuilder sb = new StringBuilder();
            // Forbidden characters and control characters become spaces, which the next line
            // collapses; for example "Sofa|Grey" becomes "Sofa Grey".
            foreach (char c in n) sb.Append("{}[]|;<>?`~\\:\"".IndexOf(c) >= 0 || c < 32 ? ' ' : c);
            n = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            // The second Trim drops a trailing space left where the cut at 64 characters fell.
            if (n.Length > 64) n = n.Substring(0, 64).Trim();
            return n;
        }

        /// <summary>Examina y coloca. Devuelve el balance parcial.</summary>
        public static Resultado Importa(UIApplication app, Orden orden, Action<double> progreso)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string file = orden.Get("file");
            if (!File.Exists(file)) throw new AvisoError("File not found: " + Path.GetFileName(file));

            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null) throw new AvisoError("Open a project to add models.");
            Document doc = uidoc.Document;
            if (doc.IsFamilyDocument) throw new AvisoError("Open a project (not the family editor) to add models.");

            View view = doc.ActiveView;
            XYZ destino = Destino(uidoc, doc, view);

            // El nombre que usa el proyecto para este modelo.
            string nombre = NombreLimpio(orden.Get("name"));
            // Fallbacks run in order: catalogue name, then file name, then the catalogue id, so
            // the name is never empty unless the id is.
            if (nombre.Length == 0) nombre = NombreLimpio(Path.GetFileNameWithoutExtension(file));
            if (nombre.Length == 0) nombre = orden.Id;

            // Clave con la que se reconoce el tipo ya creado para este modelo.
            string userMark = "3dskyhub:" + orden.Id;

            // The id is made filename-safe here because it becomes a folder name under the data
            // directory.
            string grupo = Path.Combine(Registro.DatosPrincipal(), "cache_revit", Limpia(orden.Id));
            progreso(2);

            // Antes de abrir una transacción: la lectura del archivo es la
            // parte lenta y deja el documento sin cambios, así que un archivo
            // roto no debe gastar un deshacer.
            var mod = Gltf.Lee(file, grupo);
            // The triangle limit is checked before any transaction, so an oversized model leaves
            // no empty group or materials behind.
            if (mod.Triangulos > MaxTriangulos)
                throw new AvisoError("The model is too heavy for Revit (" + mod.Triangulos.ToString("N0") + " triangles).");

            progreso(25);

            Resultado r = new Resultado();
            var catId = Categoria(doc, orden.Get("category"));
            // Passed on for building geometry; edges shorter than this tolerance are not accepted
            // as curves by Revit.
            double tol = app.Application.ShortCurveTolerance;

            // Recoge los fallos de las transacciones sin mostrar cuadros.
            var sin = new SinDialogos();

            // The group bundles the materials, type and placement transactions into one undo step
            // named after the model.
            using (TransactionGroup grupoTx = new TransactionGroup(doc, "3dskyhub: " + nombre))
            {
                grupoTx.Start();
                try
                {
                    // El tipo se crea una vez con las mallas y los materiales;
                    // las veces siguientes se reusa y solo se planta una instancia.
                    DirectShapeType tipo = BuscaTipo(doc, userMark);
                    ElementId[] mats;
                    // Only a new type gets materials and geometry; a reused type keeps the
                    // materials it was made with, so a second import adds no materials.
                    if (tipo == null)
                    {
                        // The type name is chosen before materials are created so it is checked
                        // against the types that exist now.
                        string nombreTipo = NombreTipo(doc, nombre);
                        mats = Materiales.Crea(app, doc, mod, orden.Id, nombre, sin, r, progreso);
                        progreso(40);
                        tipo = Geometria.CreaTipo(doc, mod, catId, nombreTipo, userMark, mats, tol, sin, progreso);
                    }

                    progreso(92);
                    Element colocado;
                    using (Transaction txp = new Transaction(doc, "3dskyhub: place"))
                    {
                        Opciones(txp, sin);
                        txp.Start();
                        DirectShape ds = DirectShape.CreateElementInstance(
                            doc, tipo.Id, catId, Geometria.DefNombre(userMark),
                            Transform.CreateTranslation(destino));
                        if (ds == null) throw new AvisoError("Revit could not place the model.");
                        // This application id is what the status count in Programa filters on;
                        // changing it hides earlier imports from that count.
                        ds.ApplicationId = Programa.IdApp;
                        ds.ApplicationDataId = orden.Id;
                        // A rejected instance name is ignored; the instance is still placed and
                        // selected.
                        try { ds.Name = nombre; } catch { }
                        colocado = ds;
                        // Si la vista tiene la categoría oculta, se muestra.
                        try { if (view != null && view.GetCategoryHidden(catId) && !view.IsTemplate) view.SetCategoryHidden(catId, false); }
                        catch { }
                        // Commit can return without throwing when the preprocessor asks for
                        // rollback, so the status is checked and the first failure text is
                        // reported.
                        if (txp.Commit() != TransactionStatus.Committed)
                            throw new AvisoError("Revit could not place the model" + (sin.Motivo.Length > 0 ? ": " + sin.Motivo : "."));
                    }
                    // Assimilate merges the inner transactions into a single undo entry.
                    grupoTx.Assimilate();
                    try
                    {
                        // Selecting the new instance lets the designer move it at once; a
                        // selection failure does not undo the import.
                        uidoc.Selection.SetElementIds(new List<ElementId> { colocado.Id });
                    }
                    catch { }
                    r.Objetos = 1;
                    progreso(100);
                }
                catch
                {
                    // Any failure, including ones from inner transactions, undoes everything done
                    // in the group before the exception is passed on.
                    try { if (grupoTx.HasStarted()) grupoTx.RollBack(); } catch { }
                    throw;
                }
            }

            // Missing textures are merged without duplicates, since the result may already list
            // some.
            foreach (string t in mod.TexturasFaltan)
                if (!r.Faltan.Contains(t)) r.Faltan.Add(t);
            Registro.Log("importado '" + nombre + "': " + mod.Triangulos + " triangulos, " + mod.Materiales.Count + " materiales, " + r.Encontradas + " texturas, " + sw.ElapsedMilliseconds + " ms");
            return r;
        }

        /// <summary>
        /// Las transacciones del plugin llevan su propio manejador de fallos,
        /// sin cuadros modales.
        /// </summary>
        public static void Opciones(Transaction t, SinDialogos sin)
        {
            var fho = t.GetFailureHandlingOptions();
            fho.SetFailuresPreprocessor(sin);
            // Forced modal handling is turned off so failures reach the preprocessor instead of a
            // dialog.
            fho.SetForcedModalHandling(false);
            // Clearing after rollback keeps the failures of an undone transaction from being shown
            // later.
            fho.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(fho);
        }

        static string Limpia(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Every character that is invalid in a file name becomes '_'; a null id gives an empty
            // name, so the cache folder is the shared parent.
            foreach (char c in s ?? "") sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        // ---- dónde cae el modelo -------------------------------------------

        /// <summary>
        /// Donde se coloca: en planta, en el punto al que mira la vista abierta;
        /// en 3D, alzado, sección o detalle, en el origen al nivel más próximo a cota cero.
        /// </summary>
        static XYZ Destino(UIDocument uidoc, Document doc, View v)
        {
            if (v == null) throw new AvisoError("Open a 3D or plan view to add models.");
            switch (v.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.AreaPlan:
                case ViewType.EngineeringPlan:
                    double lv = 0;
                    // A plan with no associated level, or one that throws, places the model at
                    // elevation 0.
                    try { Level l = v.GenLevel; if (l != null) lv = l.Elevation; } catch { }
                    double x = 0, y = 0;
                    try
                    {
                        // Only the window showing the active view is used; if none is open, the
                        // model goes to x = 0, y = 0.
                        foreach (UIView uv in uidoc.GetOpenUIViews())
                        {
                            if (uv.ViewId != v.Id) continue;
                            var esq = uv.GetZoomCorners();
                            // The midpoint of the two zoom corners is the centre of what is on
                            // screen, in model feet.
                            x = (esq[0].X + esq[1].X) / 2; y = (esq[0].Y + esq[1].Y) / 2;
                            break;
                        }
                    }
                    catch { }
                    return new XYZ(x, y, lv);
                case ViewType.Elevation:
                case ViewType.ThreeD:
                case ViewType.Section:
                case ViewType.Detail:
                {
                    // Al nivel más próximo a cota cero, en pies.
                    double h = NivelBase(doc);
                    return new XYZ(0, 0, h);
                }
                default:
                    throw new AvisoError("Open a 3D or plan view to add models.");
            }
        }

        static double NivelBase(Document doc)
        {
            // The first level always sets the value; with no levels the model goes to elevation 0.
            double h = 0; bool primero = false;
            try
            {
                foreach (Element el in new FilteredElementCollector(doc).OfClass(typeof(Level)))
                {
                    Level lv = (Level)el;
                    // El más próximo a cota cero.
                    if (!primero || Math.Abs(lv.Elevation) < Math.Abs(h)) { h = lv.Elevation; primero = true; }
                }
            }
            catch { }
            return h;
        }

        // ---- categorías ----------------------------------------------------

        /// <summary>La que cuadra con el catálogo (mobiliario si no se reconoce); si el proyecto no la admite, Generic Models.</summary>
        static ElementId Categoria(Document doc, string sugerida)
        {
            string s = (sugerida ?? "").ToLowerInvariant();
            BuiltInCategory bic = BuiltInCategory.OST_Furniture;
            // The checks run in this order, so a category text containing both "plant" and "lamp"
            // goes to planting.
            if (s.Contains("plant") || s.Contains("tree") || s.Contains("flower") || s.Contains("vegetation")) bic = BuiltInCategory.OST_Planting;
            else if (s.Contains("light") || s.Contains("lamp")) bic = BuiltInCategory.OST_LightingFixtures;
            else if (s.Contains("plumb") || s.Contains("bathroom") || s.Contains("sanitary")) bic = BuiltInCategory.OST_PlumbingFixtures;
            ElementId id = new ElementId(bic);
            // Not every category accepts DirectShape in every project, hence the fallback to
            // Generic Models.
            if (DirectShape.IsValidCategoryId(id, doc)) return id;
            ElementId gen = new ElementId(BuiltInCategory.OST_GenericModel);
            if (DirectShape.IsValidCategoryId(gen, doc)) return gen;
            throw new AvisoError("This project cannot hold imported models.");
        }

        // ---- tipos ---------------------------------------------------------

        /// <summary>El tipo que hay ya para esta clave, o nulo. La clave va por la marca de tipo.</summary>
        static DirectShapeType BuscaTipo(Document doc, string clave)
        {
            foreach (Element el in new FilteredElementCollector(doc).OfClass(typeof(DirectShapeType)))
            {
                DirectShapeType t = el as DirectShapeType;
                if (t == null) continue;
                try
                {
                    Parameter p = t.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                    // The type mark holds "3dskyhub:" plus the catalogue id, so the same catalogue
                    // item finds its earlier type.
                    if (p != null && p.AsString() == clave) return t;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Sin repetir nombre de tipo: dos tipos con el mismo nombre confunden al diseñador.</summary>
        static string NombreTipo(Document doc, string nombre)
        {
            // Case-insensitive, so "Chair" and "chair" count as the same name.
            HashSet<string> usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Element el in new FilteredElementCollector(doc).OfClass(typeof(DirectShapeType)))
                usados.Add(el.Name);
            string n = nombre; int k = 2;
            while (usados.Contains(n)) n = nombre + " (" + k++ + ")";
            return n;
        }
    }
}
