// La geometría del modelo como tipo de DirectShape: una cara teselada por triángulo, con su
// material, registrada en la librería de DirectShape para poder plantar instancias.

using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Obradex
{
    internal static class Geometria
    {
        /// <summary>El nombre de la definición en la librería: sale solo de la marca.</summary>
        public static string DefNombre(string marca)
        {
            return "3dskyhub-def:" + marca;
        }

        public static DirectShapeType CreaTipo(Document doc, GModelo g, ElementId categoria, string nombreTipo,
            string marca, ElementId[] mats, double tol, SinDialogos sin, Action<double> progreso)
        {
            using (Transaction t = new Transaction(doc, "3dskyhub: geometry"))
            {
                Importador.Opciones(t, sin);
                t.Start();
                try
                {
                    DirectShapeType tipo = DirectShapeType.Create(doc, nombreTipo, categoria);
                    // Importador.BuscaTipo reconoce el tipo por esta marca.
                    Parameter p = tipo.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                    if (p != null) p.Set(marca);

                    TessellatedShapeBuilder b = new TessellatedShapeBuilder();
                    b.OpenConnectedFaceSet(false);
                    var q = g.Puntos;
                    int n = g.MaterialDe.Count;
                    for (int i = 0; i < n; i++)
                    {
                        int k = i * 9;
                        XYZ a = new XYZ(q[k], q[k + 1], q[k + 2]);
                        XYZ c = new XYZ(q[k + 3], q[k + 4], q[k + 5]);
                        XYZ d = new XYZ(q[k + 6], q[k + 7], q[k + 8]);
                        // Revit no acepta aristas más cortas que su tolerancia.
                        if (a.DistanceTo(c) < tol || c.DistanceTo(d) < tol || d.DistanceTo(a) < tol) continue;
                        b.AddFace(new TessellatedFace(new List<XYZ> { a, c, d }, mats[g.MaterialDe[i]]));
                        if (i % 10000 == 0) progreso(40 + 45.0 * i / n);
                    }
                    b.CloseConnectedFaceSet();
                    b.Target = TessellatedShapeBuilderTarget.Mesh;
                    b.Fallback = TessellatedShapeBuilderFallback.Salvage;
                    b.Build();
                    tipo.SetShape(b.GetBuildResult().GetGeometricalObjects());

                    DirectShapeLibrary lib = DirectShapeLibrary.GetDirectShapeLibrary(doc);
                    string def = DefNombre(marca);
                    if (!lib.ContainsType(def)) lib.AddDefinitionType(def, tipo.Id);
                    progreso(90);
                    if (t.Commit() != TransactionStatus.Committed)
                        throw new AvisoError("Revit rejected the model geometry" + (sin.Motivo.Length > 0 ? ": " + sin.Motivo : "."));
                    return tipo;
                }
                catch
                {
                    try { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
                    throw;
                }
            }
        }
    }
}
