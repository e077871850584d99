using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalleNo;

/// <summary>
/// Decide qué programa se elige solo cuando aún no hay uno elegido: el que está abierto, si
/// solo lo está uno, o si no hay ninguno abierto, el único instalado. Si hay varios abiertos,
/// o ninguno abierto y varios instalados, no se elige nada.
/// </summary>
public static class ProgramaAuto
{
    // Un solo intento de elegir a la vez.
    private static readonly SemaphoreSlim Una = new(1, 1);
    private static readonly object Cerrojo = new();
    private static string _firma = "";

    // La elección automática se apaga con la variable de entorno.
    private static bool Apagado => Environment.GetEnvironmentVariable("VELBEREX_BETA_SIN_AUTO") == "1";

    /// <summary>
    /// Todos los candidatos: cada versión instalada de los programas disponibles.
    /// </summary>
    public static List<Candidato> Candidatos(IEnumerable<Dictionary<string, object?>> programas)
    {
        var cs = new List<Candidato>();
        foreach (var p in programas)
        {
            if ((string)p["estado"]! != "disponible") continue;
            if (p["id"] is not string id) continue;
            if (p["versiones"] is not IEnumerable<Dictionary<string, object?>> vs) continue;
            foreach (var v in vs)
            {
                if (v["instalado"] is not true) continue;
                if (v["version"] is not string version) continue;
                cs.Add(new Candidato(id, version, v["abierto"] is true));
            }
        }
        return cs;
    }

    /// <summary>
    /// La regla sola, sin tocar nada: uno abierto (y se va a por él aun con otros instalados
    /// aparte); sin abrir ninguno, el único de todos. Con varios se queda sin decidir.
    /// </summary>
    public static Decision? Decide(IReadOnlyList<Candidato> candidatos)
    {
        var abiertos = candidatos.Where(c => c.Abierto).ToList();
        if (abiertos.Count == 1) return new(abiertos[0].Programa, abiertos[0].Version, "único abierto");
        if (abiertos.Count == 0 && candidatos.Count == 1)
            return new(candidatos[0].Programa, candidatos[0].Version, "único instalado");
        return null;
    }

    /// <summary>
    /// Los candidatos en texto, los abiertos primero.
    /// </summary>
    public static string TextoCandidatos(IReadOnlyList<Candidato> candidatos)
    {
        if (candidatos.Count == 0) return "ninguno";
        return string.Join(", ", candidatos.OrderByDescending(c => c.Abierto));
    }

    /// <summary>
    /// Con cada refresco de la lista de programas: si los candidatos cambiaron desde la última
    /// vez, se vuelve a decidir.
    /// </summary>
    public static void Considera(List<Dictionary<string, object?>> programas)
    {
        try
        {
            if (Apagado || Conexiones.ProgramaElegido() != null) return;
            var cs = Candidatos(programas);
            var firma = string.Join("|", cs);
            lock (Cerrojo) { if (firma == _firma) return; _firma = firma; }
            var d = Decide(cs);
            if (d != null) _ = Task.Run(() => IntentarAsync(d));
        }
        catch (Exception ex) { Registro.Log("Elección automática de programa: " + ex.Message); }
    }

    /// <summary>
    /// Decide y elige ahora, sin esperar al próximo refresco, y dice si ha sido ella quien ha
    /// elegido.
    /// </summary>
    public static async Task<bool> IntentarAhoraAsync()
    {
        try
        {
            if (Apagado || Conexiones.ProgramaElegido() != null) return false;
            Programas.Refrescar();
            var cs = Candidatos(Programas.Objeto(null));
            lock (Cerrojo) _firma = string.Join("|", cs);
            var d = Decide(cs);
            return d != null && await IntentarAsync(d);
        }
        catch (Exception ex) { Registro.Log("Elección automática de programa: " + ex.Message); return false; }
    }

    /// <summary>
    /// Lo mismo sin esperar la resolución.
    /// </summary>
    public static void IntentarEnSegundoPlano()
    {
        if (Apagado || Conexiones.ProgramaElegido() != null) return;
        _ = Task.Run(IntentarAhoraAsync);
    }

    private static async Task<bool> IntentarAsync(Decision d)
    {
        await Una.WaitAsync();
        try
        {
            if (Conexiones.ProgramaElegido() != null) return false;
            var p = Programas.Buscar(d.Programa);
            if (p == null || !p.Disponible) return false;
            try
            {
                var r = await ApiLocal.ElegirProgramaAsync(p, d.Version, true);
                if (r.seFija) Registro.Log($"Programa elegido automáticamente: {d.Programa} {d.Version} ({d.Motivo})");
                return r.seFija;
            }
            catch (Exception ex)
            {
                // La decisión se reintenta cuando cambien los candidatos.
                var codigo = ex is ErrorLocal e ? e.Codigo + " " : "";
                Registro.Log($"No se pudo elegir automáticamente {d.Programa} {d.Version} ({d.Motivo}): {codigo}{ex.Message}");
                return false;
            }
        }
        finally { Una.Release(); }
    }

    /// <summary>
    /// El texto del aviso de "sin programa elegido" con los candidatos, o solo el tipo de error
    /// si la consulta falla.
    /// </summary>
    public static string ResumenSinElegir()
    {
        try { return "ningún programa elegido; candidatos: " + TextoCandidatos(Candidatos(Programas.Objeto(null))); }
        catch (Exception ex) { return "ningún programa elegido (candidatos no disponibles: " + ex.GetType().Name + ")"; }
    }

    public sealed record Candidato(string Programa, string Version, bool Abierto)
    {
        public override string ToString() => Programa + " " + Version + (Abierto ? " (abierto)" : "");
    }

    public sealed record Decision(string Programa, string Version, string Motivo);
}
