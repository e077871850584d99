// Sustituto en memoria de RevitAPI (Autodesk.Revit.DB) para el conector (003_Obradex).
// Solo los miembros que llaman 003 y el programa anfitrión (stubs/Anfitrion): un documento que
// guarda elementos, transacciones que confirman (y al anularse quitan lo añadido), colectores
// por clase, ids, parámetros, DirectShape y su librería, materiales. Nada de lo que hace Revit
// más allá de guardar y devolver lo que el código pone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_GenericModel = -2000151, OST_Furniture = -2000080, OST_Planting = -2001360,
        OST_LightingFixtures = -2001120, OST_PlumbingFixtures = -2001160
    }

    public enum BuiltInParameter { ALL_MODEL_TYPE_MARK = -1010104 }

    public enum ViewType { FloorPlan, CeilingPlan, AreaPlan, EngineeringPlan, Elevation, ThreeD, Section, Detail }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public enum FailureSeverity { None, Warning, Error }

    public enum FailureProcessingResult { Continue, ProceedWithRollBack }

    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }

    public enum TessellatedShapeBuilderFallback { Abort, Mesh, Salvage }

    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long valor) { Value = valor; }
        public ElementId(BuiltInCategory c) { Value = (long)c; }

        public long Value { get; }

        public override bool Equals(object o) => o is ElementId e && e.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public class Parameter
    {
        private string valor;
        public string AsString() => valor;
        public bool Set(string v) { valor = v; return true; }
    }

    public class Element
    {
        private readonly Dictionary<BuiltInParameter, Parameter> parametros = new Dictionary<BuiltInParameter, Parameter>();

        public ElementId Id { get; internal set; }
        public virtual string Name { get; set; } = "";
        public Document Document { get; internal set; }

        public Parameter get_Parameter(BuiltInParameter p)
        {
            if (!parametros.TryGetValue(p, out var r)) parametros[p] = r = new Parameter();
            return r;
        }
    }

    public class Level : Element
    {
        public double Elevation { get; set; }
    }

    public class View : Element
    {
        private readonly HashSet<ElementId> ocultas = new HashSet<ElementId>();
        public ViewType ViewType { get; set; }
        public Level GenLevel { get; set; }
        public bool IsTemplate { get; set; }
        public bool GetCategoryHidden(ElementId c) => ocultas.Contains(c);
        public void SetCategoryHidden(ElementId c, bool oculta) { if (oculta) ocultas.Add(c); else ocultas.Remove(c); }
    }

    /// <summary>Un documento que guarda sus elementos en orden de creación.</summary>
    public class Document
    {
        internal readonly List<Element> Elementos = new List<Element>();
        private long siguiente = 1000;
        internal DirectShapeLibrary Libreria;

        public string Title { get; set; } = "";
        public View ActiveView { get; set; }
        public bool IsFamilyDocument { get; set; }
        /// <summary>Categorías que admiten DirectShape en este documento (todas de partida).</summary>
        public HashSet<BuiltInCategory> CategoriasDirectShape { get; } =
            new HashSet<BuiltInCategory>((BuiltInCategory[])Enum.GetValues(typeof(BuiltInCategory)));

        /// <summary>Mete un elemento en el documento y le da un id.</summary>
        public T Agrega<T>(T e) where T : Element
        {
            e.Id = new ElementId(siguiente++);
            e.Document = this;
            Elementos.Add(e);
            return e;
        }

        public Element GetElement(ElementId id) => Elementos.FirstOrDefault(e => e.Id == id);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document doc;
        private Type clase = typeof(Element);

        public FilteredElementCollector(Document doc) { this.doc = doc; }

        public FilteredElementCollector OfClass(Type t) { clase = t; return this; }

        public IEnumerator<Element> GetEnumerator() =>
            doc.Elementos.Where(e => clase.IsInstanceOfType(e)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double DistanceTo(XYZ o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z));
    }

    public class Transform
    {
        public XYZ Origin { get; private set; }
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
    }

    public class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class Material : Element
    {
        public Color Color { get; set; }
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public int Smoothness { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;

        public static ElementId Create(Document doc, string nombre) => doc.Agrega(new Material { Name = nombre }).Id;
    }

    public class AppearanceAssetElement : Element
    {
        internal Asset Recurso;

        public Asset GetRenderingAsset() => Recurso;

        public AppearanceAssetElement Duplicate(string nombre) => Create(Document, nombre, Recurso);

        /// <summary>Como Revit, rechaza un nombre que ya lleva otra apariencia del documento.</summary>
        public static AppearanceAssetElement Create(Document doc, string nombre, Asset recurso) =>
            GetAppearanceAssetElementByName(doc, nombre) != null
                ? throw new ArgumentException("El nombre ya lo usa otra apariencia: " + nombre)
                : doc.Agrega(new AppearanceAssetElement { Name = nombre, Recurso = recurso.Copia(nombre) });

        public static AppearanceAssetElement GetAppearanceAssetElementByName(Document doc, string nombre) =>
            doc.Elementos.OfType<AppearanceAssetElement>().FirstOrDefault(e => e.Name == nombre);
    }

    public class GeometryObject { }

    /// <summary>La malla que deja TessellatedShapeBuilder: las caras tal como se añadieron.</summary>
    public class Mesh : GeometryObject
    {
        internal Mesh(IList<TessellatedFace> caras) { Caras = caras; }
        public IList<TessellatedFace> Caras { get; }
    }

    public class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
        {
            Vertices = outerLoopVertices;
            MaterialId = materialId;
        }
        public IList<XYZ> Vertices { get; }
        public ElementId MaterialId { get; }
    }

    public class TessellatedShapeBuilderResult
    {
        private readonly IList<GeometryObject> objetos;
        internal TessellatedShapeBuilderResult(IList<GeometryObject> o) { objetos = o; }
        public IList<GeometryObject> GetGeometricalObjects() => objetos;
    }

    public class TessellatedShapeBuilder
    {
        private readonly List<TessellatedFace> caras = new List<TessellatedFace>();
        private TessellatedShapeBuilderResult resultado;

        public TessellatedShapeBuilderTarget Target { get; set; }
        public TessellatedShapeBuilderFallback Fallback { get; set; }

        public void OpenConnectedFaceSet(bool isSolid) { }
        public void AddFace(TessellatedFace cara) { caras.Add(cara); }
        public void CloseConnectedFaceSet() { }
        public void Build() { resultado = new TessellatedShapeBuilderResult(new List<GeometryObject> { new Mesh(caras.ToList()) }); }
        public TessellatedShapeBuilderResult GetBuildResult() => resultado;
    }

    public class DirectShapeType : Element
    {
        public IList<GeometryObject> Forma { get; private set; }

        public static DirectShapeType Create(Document doc, string nombre, ElementId categoria) =>
            doc.Agrega(new DirectShapeType { Name = nombre });

        public void SetShape(IList<GeometryObject> forma) { Forma = forma; }
    }

    public class DirectShape : Element
    {
        public string ApplicationId { get; set; }
        public string ApplicationDataId { get; set; }
        public ElementId TypeId { get; private set; }
        public ElementId CategoryId { get; private set; }
        public Transform Transformacion { get; private set; }

        public static DirectShape CreateElementInstance(Document doc, ElementId tipo, ElementId categoria,
            string definicion, Transform t) =>
            doc.Agrega(new DirectShape { TypeId = tipo, CategoryId = categoria, Transformacion = t });

        public static bool IsValidCategoryId(ElementId categoria, Document doc) =>
            doc.CategoriasDirectShape.Contains((BuiltInCategory)categoria.Value);
    }

    public class DirectShapeLibrary
    {
        private readonly Dictionary<string, ElementId> tipos = new Dictionary<string, ElementId>();

        public static DirectShapeLibrary GetDirectShapeLibrary(Document doc) =>
            doc.Libreria ?? (doc.Libreria = new DirectShapeLibrary());

        public void AddDefinitionType(string id, ElementId tipo) { tipos[id] = tipo; }
        public bool ContainsType(string id) => tipos.ContainsKey(id);
    }

    // --- transacciones y fallos ------------------------------------------------------------------

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    // Este sustituto no produce fallos: las transacciones siempre confirman.
    public class FailureMessageAccessor
    {
        public FailureSeverity GetSeverity() => FailureSeverity.None;
        public string GetDescriptionText() => "";
    }

    public class FailuresAccessor
    {
        public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>();
        public void DeleteWarning(FailureMessageAccessor m) { }
    }

    public class FailureHandlingOptions
    {
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool v) { return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool v) { return this; }
    }

    /// <summary>Al anularse quita del documento los elementos añadidos desde Start.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document doc;
        private FailureHandlingOptions opciones = new FailureHandlingOptions();
        private int desde = -1;
        private TransactionStatus estado = TransactionStatus.Uninitialized;

        public Transaction(Document doc, string nombre) { this.doc = doc; }

        public FailureHandlingOptions GetFailureHandlingOptions() => opciones;
        public void SetFailureHandlingOptions(FailureHandlingOptions o) { opciones = o; }

        public TransactionStatus Start() { desde = doc.Elementos.Count; return estado = TransactionStatus.Started; }

        public TransactionStatus Commit() => estado = TransactionStatus.Committed;

        public TransactionStatus RollBack()
        {
            if (desde >= 0 && doc.Elementos.Count > desde) doc.Elementos.RemoveRange(desde, doc.Elementos.Count - desde);
            return estado = TransactionStatus.RolledBack;
        }

        public bool HasStarted() => estado != TransactionStatus.Uninitialized;
        public bool HasEnded() => estado == TransactionStatus.Committed || estado == TransactionStatus.RolledBack;
        public void Dispose() { if (estado == TransactionStatus.Started) RollBack(); }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document doc;
        private int desde = -1;
        private bool cerrado;

        public TransactionGroup(Document doc, string nombre) { this.doc = doc; }

        public void Start() { desde = doc.Elementos.Count; }
        public void Assimilate() { cerrado = true; }
        public bool HasStarted() => desde >= 0;
        public void RollBack()
        {
            if (doc.Elementos.Count > desde) doc.Elementos.RemoveRange(desde, doc.Elementos.Count - desde);
            cerrado = true;
        }
        public void Dispose() { if (desde >= 0 && !cerrado) RollBack(); }
    }
}

namespace Autodesk.Revit.DB.Events
{
    // 003 solo importa este espacio de nombres (Programa.cs); esta clase le da existencia.
    public class DocumentOpenedEventArgs : EventArgs { }
}

namespace Autodesk.Revit.Attributes
{
    // 003 solo importa este espacio de nombres (App.cs); este tipo le da existencia.
    public enum TransactionMode { Manual, ReadOnly }
}
