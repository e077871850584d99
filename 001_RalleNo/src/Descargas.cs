using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalleNo;

/// <summary>
/// Estado de una descarga en curso. Los campos escritos desde el hilo propio llevan volatile.
/// </summary>
public sealed class Descarga
{
    public volatile int Porcentaje;
    public Task<string> PrincipalListo => _principal.Task;

    public void FijaPrincipal(string ruta)
    {
        if (ruta != null) Principal = ruta;
        _principal.TrySetResult(ruta);
    }

    public string Codigo = "";
    public string Nombre = "";
    public string Ric = "";
    public volatile string Estado = "descargando"; // descargando | listo | error | cancelada
    public string Error = ""; // motivo legible si no quedó listo
    public string CodigoError = "";
    public Task Tarea = Task.CompletedTask;
    public readonly CancellationTokenSource Cancelacion = new();
    public string Formato = "max"; public string Programa = ""; public bool ExtrasSketchUp = true;
    public string Origen = "";
    public volatile string Principal = ""; // nombre del archivo principal, relativo a la carpeta del modelo
    private readonly TaskCompletionSource<string> _principal = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>
/// Descargas en segundo plano: el clic responde al instante y el navegador se queda libre. Varias a la vez;
/// si la misma sigue en curso no se duplica, y el estado se puede preguntar por código.
/// </summary>
public static class Descargas
{
    private static readonly Dictionary<string, Descarga> Tareas = new();
    private static readonly object Cerrojo = new();
    private static readonly Regex Porcentaje = new(@",\s*(\d{1,3})%,");

    /// <summary>Fuente única del marcador _LISTO. El formato max conserva el nombre original.</summary>
    public static string MarcadorListo(string formato) => formato == "max" ? "_LISTO" : "_LISTO_" + formato;
    /// <summary>Fuente única del marcador _ERROR, igual que <see cref="MarcadorListo"/>.</summary>
    public static string MarcadorError(string formato) => formato == "max" ? "_ERROR" : "_ERROR_" + formato;
    private static string Clave(string codigo, string formato) => formato == "max" ? codigo : codigo + "|" + formato;

    /// <summary>Un semáforo por código.</summary>
    private static readonly Dictionary<string, SemaphoreSlim> Turnos = new();

    public static SemaphoreSlim Turno(string codigo) { lock (Turnos) { if (!Turnos.TryGetValue(codigo, out var s)) Turnos[codigo] = s = new(1, 1); return s; } }

    /// <summary>
    /// Avisa de un cambio de estado de una descarga.
    /// </summary>
    internal static void Avisa(Descarga d)
    {
        try { Cambio?.Invoke(d); }
        catch (Exception e) { Registro.Log("Aviso de descarga: " + e.Message); }
    }

    /// <summary>
    /// Recupera el archivo principal de un modelo que ya está listo, guardado en su marcador _LISTO.
    /// </summary>
    public static string? PrincipalGuardado(string dir, string formato)
    {
        if (formato == "max") return null;
        try
        {
            string marca = Path.Combine(dir, MarcadorListo(formato));
            if (!File.Exists(marca)) return null;
            string p = File.ReadAllText(marca).Trim();
            if (p.Length == 0) return null;
            // El principal es SIEMPRE relativo a la carpeta del modelo.
            if (!DescargaCliente.RutaSegura(p, Path.GetFullPath(dir))) return null; // marca adulterada
            return File.Exists(Path.Combine(dir, p.Replace('/', Path.DirectorySeparatorChar))) ? p : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Ruta absoluta de un Principal (relativo a la carpeta del modelo, con '/') bajo el directorio del
    /// modelo.
    /// </summary>
    public static string RutaPrincipal(string dir, string principal) => Path.Combine(dir, principal.Replace('/', Path.DirectorySeparatorChar));

    public static event Action<Descarga>? Cambio;

    /// <summary>
    /// La descarga en curso de este RIC, o null.
    /// </summary>
    public static Descarga? PorRic(string ric)
    {
        if (string.IsNullOrEmpty(ric)) return null;
        lock (Cerrojo) return Tareas.Values.FirstOrDefault(d => d.Ric == ric && d.Estado == "descargando");
    }

    public static List<Descarga> Lista() { lock (Cerrojo) return Tareas.Values.ToList(); }

    /// <summary>
    /// Empieza la descarga del modelo y no espera: devuelve la tarea por si se quiere vigilar.
    /// </summary>
    public static Descarga Iniciar(Resuelto r, string nombre, string formato = "max", string? programa = null, bool extrasSketchUp = true, string? origen = null)
    {
        if (formato != "max" && formato != "gltf" && formato != "fbx" && formato != "glb")
            throw new ErrorLocal(409, "SIN_FORMATO", "Unknown format: " + formato);
        if (formato != "max" && !Modo.Cliente) throw new ErrorLocal(409, "SIN_FORMATO",
            "This model is not available for " + (programa ?? "that software") + " yet");
        string c;
        Descarga d;
        lock (Cerrojo)
        {
            c = Clave(r.Codigo, formato);
            if (Tareas.TryGetValue(c, out var previa) && previa.Estado == "descargando") return previa;

            string dir = Resolver.DirModelo(r.Codigo, r.Titulo);
            d = new Descarga { Codigo = r.Codigo, Nombre = nombre, Ric = r.Ric, Formato = formato, Programa = programa ?? "", ExtrasSketchUp = extrasSketchUp, Origen = Origen.Valido(origen) ?? "" };
            Tareas[c] = d;

            if (formato == "max")
            {
                d.Principal = r.Archivo; d.FijaPrincipal(r.Archivo);
                if (File.Exists(Path.Combine(dir, "_LISTO")) && File.Exists(Resolver.RutaMax(r)))
                {
                    d.Estado = "listo";
                    d.Porcentaje = 100;
                    return d;
                }
            }
            else if (PrincipalGuardado(dir, formato) is { } guardado)
            {
                d.FijaPrincipal(guardado);
                // Un GLB ya preparado al que le faltan los extras de SketchUp: se rehacen solo esos.
                if (formato == "glb" && extrasSketchUp
                    && (!File.Exists(SeparaPbr.Marcador(dir)) || !ReduceTexturas.MarcadorVigente(dir)
                        || (AligeraMalla.Activo && !AligeraMalla.MarcadorVigente(dir)))
                    && File.Exists(RutaGltfDeGlb(dir, guardado)))
                {
                    Directory.CreateDirectory(dir);
                    d.Porcentaje = 98;
                    d.Tarea = Task.Run(() => EjecutarSoloPbr(d, dir, guardado));
                    Avisa(d);
                    return d;
                }
                d.Estado = "listo";
                d.Porcentaje = 100;
                return d;
            }

            Directory.CreateDirectory(dir);

            // Reintento limpio: sin marcadores _LISTO/_ERROR rancios.
            foreach (string stale in new[] { MarcadorListo(formato), MarcadorError(formato) })
                try { File.Delete(Path.Combine(dir, stale)); } catch { }

            d.Tarea = formato == "glb" ? Task.Run(() => EjecutarGlb(d, r, dir)) : Task.Run(() => DescargaCliente.EjecutarAsync(d, r, dir));
        }

        Biblioteca.Revisar(r.Codigo);
        Avisa(d);
        return d;
    }

    /// <summary>
    /// Aborta las descargas en curso de este RIC.
    /// </summary>
    public static bool Cancelar(string ric)
    {
        if (string.IsNullOrEmpty(ric)) return false;
        List<Descarga> objetivos;
        lock (Cerrojo) objetivos = Tareas.Values.Where(x => x.Ric == ric && x.Estado == "descargando").ToList();
        foreach (Descarga d in objetivos)
        {
            try { d.Cancelacion.Cancel(); } catch { }
        }
        return objetivos.Count > 0;
    }

    /// <summary>
    /// ¿Esta descarga es el paso previo de un GLB en curso?
    /// </summary>
    public static bool EnvueltaPorGlb(Descarga d)
    {
        if (d.Formato != "gltf") return false;
        lock (Cerrojo) return Tareas.TryGetValue(Clave(d.Codigo, "glb"), out var t) && t.Estado == "descargando";
    }

    /// <summary>
    /// Ruta del GLB dentro de la carpeta del modelo, siempre con barra.
    /// </summary>
    private static string RutaGlbRelativa(string principalGltf) => "glb/" + Path.GetFileNameWithoutExtension(principalGltf) + ".glb";

    /// <summary>Camino inverso de <see cref="RutaGlbRelativa"/>: hermano .gltf del .glb.</summary>
    private static string RutaGltfDeGlb(string dir, string glbRel) => RutaPrincipal(dir, "gltf/" + Path.GetFileNameWithoutExtension(glbRel) + ".gltf");

    /// <summary>
    /// El GLB ya estaba hecho, pero faltaban los extras de SketchUp: texturas reducidas, mapas PBR y geometría ligera.
    /// </summary>
    private static void EjecutarSoloPbr(Descarga d, string dir, string glbRel)
    {
        CancellationToken ct = d.Cancelacion.Token;
        try
        {
            string gltf = RutaGltfDeGlb(dir, glbRel);
            try { ReduceTexturas.Resultado tex = ReduceTexturas.Reducir(gltf, m => Registro.Log("glb " + d.Codigo + ": " + m), ct); Registro.Log("glb " + d.Codigo + $": texturas para SketchUp (modelo ya preparado): {tex.Reducidas} reducidas ({tex.MpAntes:F1} -> {tex.MpDespues:F1} Mpx), {tex.Existentes} ya estaban, {tex.Pequenas} no lo necesitan, {tex.Fallidas} fallidas, {tex.Saltadas} saltadas, {tex.Ms} ms"); }
            catch (Exception e) when (e is not OperationCanceledException) { Registro.Log("glb " + d.Codigo + ": texturas para SketchUp no hechas: " + e.Message.ReplaceLineEndings(" ")); }
            SeparaPbr.Resultado pbr = SeparaPbr.Separar(gltf, m => Registro.Log("glb " + d.Codigo + ": " + m), ct);
            Registro.Log("glb " + d.Codigo + $": mapas PBR (modelo ya preparado): {pbr.Hechos} hechos, {pbr.Existentes} ya estaban, {pbr.Fallidos} fallidos, {pbr.Saltadas} saltadas, {pbr.Ms} ms");
        }
        catch (OperationCanceledException) { Registro.Log("glb " + d.Codigo + ": mapas PBR cancelados; se reintentarán"); }
        catch (Exception e) { Registro.Log("glb " + d.Codigo + ": mapas PBR no hechos: " + e.Message.ReplaceLineEndings(" ")); }
        try { Ligera(d, RutaGltfDeGlb(dir, glbRel), ct); }
        catch (OperationCanceledException) { Registro.Log("glb " + d.Codigo + ": geometría ligera cancelada; se reintentará"); }
        d.Porcentaje = 100;
        d.Estado = "listo";
        Biblioteca.Registrar(d.Codigo, d.Ric);
        Avisa(d);
    }

    /// <summary>
    /// Geometría ligera del modelo. Cualquier fallo que no sea una cancelación se registra y no corta la descarga.
    /// </summary>
    private static void Ligera(Descarga d, string rutaGltf, CancellationToken ct)
    {
        if (!AligeraMalla.Activo) return;
        try
        {
            AligeraMalla.Resultado a = AligeraMalla.Aligerar(rutaGltf, m => Registro.Log("glb " + d.Codigo + ": " + m), ct);
            string seg = (a.Ms / 1000d).ToString("0.0", CultureInfo.GetCultureInfo("es-ES"));
            Registro.Log(a.Motivo == "ya estaba hecho"
                ? "glb " + d.Codigo + ": geometría ya aligerada (" + a.Originales + " -> " + a.Finales + " triángulos)"
                : !a.Aligerado
                    ? "glb " + d.Codigo + ": geometría sin aligerar (" + (a.Motivo.Length > 0 ? a.Motivo : "sin motivo") + "; " + a.Originales + " triángulos) en " + seg + " s"
                    : "glb " + d.Codigo + ": geometría aligerada " + a.Originales + " -> " + a.Finales + " triángulos (precisión " + (a.PrecisionUsada * 100).ToString("0.###", CultureInfo.GetCultureInfo("es-ES")) + " %; tope " + (a.TopeAplicado ? "aplicado" : "no aplicado") + ") en " + seg + " s");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { Registro.Log("glb " + d.Codigo + ": geometría ligera no hecha: " + e.Message.ReplaceLineEndings(" ")); }
    }

    /// <summary>
    /// Baja primero el glTF del modelo y después lo empaqueta como GLB, con los extras de SketchUp si se piden.
    /// </summary>
    private static async Task EjecutarGlb(Descarga d, Resuelto r, string dir)
    {
        CancellationToken ct = d.Cancelacion.Token;
        string marcaError = MarcadorError("glb");
        void Fallo(string motivo, string codigo) { try { Config.EscribirAtomico(Path.Combine(dir, marcaError), motivo); } catch { } d.FijaPrincipal(null); d.Error = motivo; d.CodigoError = codigo; d.Estado = "error"; d.Porcentaje = 0; Registro.Estado("Error al preparar " + d.Nombre + ": " + motivo, true); Avisa(d); }
        void Cancelada() { try { Config.EscribirAtomico(Path.Combine(dir, marcaError), "Download cancelled"); } catch { } d.FijaPrincipal(null); d.Error = "cancelada"; d.Estado = "cancelada"; d.Porcentaje = 0; Registro.Estado("Descarga cancelada: " + d.Nombre, true); Avisa(d); }
        try
        {
            var gltf = Iniciar(r, d.Nombre, "gltf", d.Programa, extrasSketchUp: true);
            using var enlace = ct.Register(() => { try { gltf.Cancelacion.Cancel(); } catch { } });
            _ = gltf.PrincipalListo.ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && t.Result is { } g) d.FijaPrincipal(RutaGlbRelativa(g));
            }, TaskScheduler.Default);
            int ultimo = -1;
            while (!gltf.Tarea.IsCompleted)
            {
                int p = Math.Clamp(gltf.Porcentaje * 95 / 100, 0, 95); // la envoltura final se lleva el 95-100
                if (p != ultimo) { ultimo = p; d.Porcentaje = p; Avisa(d); }
                await Task.WhenAny(gltf.Tarea, Task.Delay(200));
            }
            await gltf.Tarea;
            if (gltf.Estado != "listo" || gltf.Principal.Length == 0)
            {
                if (gltf.Estado == "cancelada" || ct.IsCancellationRequested) { Cancelada(); return; }
                Fallo(gltf.Error.Length > 0 ? gltf.Error : "The download failed", gltf.CodigoError);
                return;
            }
            ct.ThrowIfCancellationRequested();
            string rel = RutaGlbRelativa(gltf.Principal);
            string rutaGltf = RutaPrincipal(dir, gltf.Principal), rutaGlb = RutaPrincipal(dir, rel);
            d.Porcentaje = 96;
            Avisa(d);
            Registro.Estado("Preparando " + d.Nombre + "…", true);
            EmpaquetaGlb.Resultado e = await Task.Run(() => EmpaquetaGlb.Empaquetar(rutaGltf, rutaGlb, m => Registro.Log("glb " + d.Codigo + ": " + m), ct), ct);
            Registro.Log($"glb {d.Codigo}: empaquetado {e.Bytes} bytes, {e.Imagenes} imágenes ({e.Sustituidas} sustituidas), {e.Buffers} buffers");
            d.Porcentaje = 98;
            Avisa(d);
            if (d.ExtrasSketchUp)
            {
                try { ReduceTexturas.Resultado tex = await Task.Run(() => ReduceTexturas.Reducir(rutaGltf, m => Registro.Log("glb " + d.Codigo + ": " + m), ct), ct); Registro.Log($"glb {d.Codigo}: texturas para SketchUp: {tex.Reducidas} reducidas ({tex.MpAntes:F1} -> {tex.MpDespues:F1} Mpx), {tex.Existentes} ya estaban, {tex.Pequenas} no lo necesitan, {tex.Fallidas} fallidas, {tex.Saltadas} saltadas, {tex.Ms} ms"); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } // cancelación real
                catch (Exception ex) { Registro.Log("glb " + d.Codigo + ": texturas para SketchUp no hechas: " + ex.Message.ReplaceLineEndings(" ")); }
                try { SeparaPbr.Resultado pbr = await Task.Run(() => SeparaPbr.Separar(rutaGltf, m => Registro.Log("glb " + d.Codigo + ": " + m), ct, progreso: (h, t) => { int p = 98 + (t > 0 ? h * 2 / t : 2); if (p > d.Porcentaje && p < 100) { d.Porcentaje = p; Avisa(d); } }), ct); Registro.Log($"glb {d.Codigo}: mapas PBR: {pbr.Hechos} hechos, {pbr.Existentes} ya estaban, {pbr.Fallidos} fallidos, {pbr.Saltadas} saltadas, {pbr.Ms} ms"); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } // cancelación real
                catch (Exception ex) { Registro.Log("glb " + d.Codigo + ": mapas PBR no hechos: " + ex.Message.ReplaceLineEndings(" ")); }
                await Task.Run(() => Ligera(d, rutaGltf, ct), ct);
            }
            else Registro.Log($"glb {d.Codigo}: sin extras de SketchUp (destino {d.Programa})");
            Config.EscribirAtomico(Path.Combine(dir, MarcadorListo("glb")), rel);
            d.FijaPrincipal(rel);
            d.Porcentaje = 100;
            d.Estado = "listo";
            Registro.Log("Descarga terminada: " + d.Codigo + " [glb]");
            Biblioteca.Registrar(d.Codigo, d.Ric);
            Avisa(d);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Cancelada(); }
        catch (Exception e) { Fallo(e.Message.ReplaceLineEndings(" "), e is ErrorLocal el ? el.Codigo : "EMPAQUETADO"); }
        finally { d.FijaPrincipal(null); }
    }
}
