using System.Runtime.InteropServices;

namespace RalleNo;

/// <summary>
/// UI Automation reader over COM (UIAutomationClient), with minimal hand-written vtables:
/// only the slots we call are named, the rest are placeholders in the order of UIAutomationClient.h.
///   IUIAutomation             30cbe57d-d9d0-452a-ab13-7ac5ac4825ee  (ElementFromHandle @6)
///   IUIAutomationElement      d22108aa-8ac5-49a5-837b-37bbb3d7591e  (FindAll @6, CurrentName @23, CurrentClassName @30)
///   IUIAutomationCondition    352ffba8-0973-437c-a61f-f64cafd81df9
///   IUIAutomationElementArray 14314595-b4bc-4055-95f2-58f2e42c9855
/// </summary>
internal static partial class Uia
{
    private static readonly object Cerrojo = new();
    private static IAuto _auto;

    private static IAuto Auto()
    {
        lock (Cerrojo)
        {
            return _auto ??= (IAuto)new CUIAutomation();
        }
    }

    /// <summary>Element from a window handle. null if it fails.</summary>
    public static Nodo Desde(nint hwnd)
    {
        try { return new Nodo(Auto().DesdeVentana(hwnd)); }
        catch { return null; }
    }

    public struct Rc
    {
        public int Izq, Arr, Der, Aba;

        public int Ancho => Der - Izq;
        public int Alto  => Aba - Arr;
        public bool Valido => Ancho > 0 && Alto > 0;
    }

    public sealed class Nodo
    {
        private readonly IElem _e;
        internal Nodo(IElem e) { _e = e; }

        public string Nombre    { get { try { return _e.Nombre() ?? ""; } catch { return ""; } } }
        public string Clase     { get { try { return _e.Clase()  ?? ""; } catch { return ""; } } }
        public int    Tipo      { get { try { return _e.TipoControl(); } catch { return 0; } } }
        public Rc Rect          { get { try { return _e.Rectangulo(); } catch { return default; } } }

        public List<Nodo> Hijos() => Todos(ScopeHijos, null);
        public List<Nodo> Descendientes(int tipo = 0) => Todos(ScopeDescendientes, tipo == 0 ? null : tipo);

        // With a type filter FindAll applies the condition in native code (much faster
        // than asking element by element).
        private List<Nodo> Todos(int ambito, int? tipo)
        {
            var lista = new List<Nodo>();
            try
            {
                var a = Auto();
                var cond = tipo.HasValue ? a.CondPropiedad(PropTipo, tipo.Value) : a.CondVerdadera();
                var arr = _e.BuscaTodos(ambito, cond);
                for (int i = 0, n = arr.Longitud(); i < n; i++) lista.Add(new Nodo(arr.Elemento(i)));
            }
            catch { }
            return lista;
        }

        /// <summary>Search by name (exact) with ControlType type. null if it does not exist.</summary>
        public Nodo BuscaPorNombre(string nombre, int tipo)
        {
            try
            {
                var a = Auto();
                var cond = a.CondPropiedad(PropNombre, nombre);
                var arr = _e.BuscaTodos(ScopeDescendientes, cond);
                for (int i = 0, n = arr.Longitud(); i < n; i++)
                {
                    var e = new Nodo(arr.Elemento(i));
                    if (e.Tipo == tipo) return e;
                }
            }
            catch { }
            return null;
        }
    }

    // ---- Propiedades y tipos que usamos --------------------------------------
    private const int PropNombre = 30005;   // UIA_NamePropertyId
    private const int PropTipo   = 30003;   // UIA_ControlTypePropertyId
    public const int  TipoCustom = 50025;   // UIA_CustomControlTypeId
    public const int  TipoTexto  = 50020;   // UIA_TextControlTypeId
    public const int  ScopeHijos = 0x2;
    public const int  ScopeDescendientes = 0x4;

    // ---- COM interfaces (minimum vtable; order = UIAutomationClient.h) --------

    [ComImport, Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAuto
    {
        void P3(); void P4(); void P5();                 // CompareElements, CompareRuntimeIds, GetRootElement
        IElem DesdeVentana(nint hwnd);                   // 6: ElementFromHandle
        void P7(); void P8(); void P9(); void P10(); void P11(); void P12(); void P13();
        void P14(); void P15(); void P16(); void P17(); void P18(); void P19(); void P20(); // CreateCacheRequest(20)
        ICond CondVerdadera();                           // 21: CreateTrueCondition
        void P22();
        // 23: CreatePropertyCondition (the value travels as a VARIANT)
        ICond CondPropiedad(int propiedad, [MarshalAs(UnmanagedType.Struct)] object valor);
    }

    [ComImport, Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IElem
    {
        void P3(); void P4();                            // SetFocus, GetRuntimeId
        IElem BuscaPrimero(int ambito, ICond cond);      // 5: FindFirst
        IMatriz BuscaTodos(int ambito, ICond cond);      // 6: FindAll
        void P7(); void P8(); void P9(); void P10();
        void P11(); void P12(); void P13(); void P14(); void P15(); void P16(); void P17();
        void P18(); void P19();
        int IdProceso();                                  // 20: ProcessId
        int TipoControl();                                // 21: ControlType
        void P22();                                       // 22: LocalizedControlType
        [return: MarshalAs(UnmanagedType.BStr)] string Nombre();   // 23: Name
        void P24(); void P25(); void P26(); void P27(); void P28(); void P29();
        [return: MarshalAs(UnmanagedType.BStr)] string Clase();    // 30: ClassName
        void P31(); void P32(); void P33(); void P34(); void P35(); void P36();
        void P37(); void P38(); void P39(); void P40(); void P41(); void P42();
        Rc Rectangulo();                                              // 43: BoundingRectangle (RECT by value)
    }

    [ComImport, Guid("14314595-b4bc-4055-95f2-58f2e42c9855")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMatriz
    {
        int Longitud();                                      // 3: Length
        IElem Elemento(int i);                               // 4: GetElement
    }

    [ComImport, Guid("352ffba8-0973-437c-a61f-f64cafd81df9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICond { }

    // CLSID de CUIAutomation (UIAutomationClient.h).
    [ComImport, Guid("ff48dba4-60ef-4201-aa87-54103eef594e")]
    internal class CUIAutomation { }
}
