namespace RalleNo;

using System.Text.Json;
using Microsoft.Data.Sqlite;

/// <summary>
/// Las acciones del catálogo: descargar, enviar al software 3D conectado y seguir el envío
/// hasta que el software confirma la importación.
/// </summary>
public static class Acciones {
    /// <summary>
    /// Cada cambio de una descarga se escribe como progreso en disco y se avisa por cada activo
    /// con ese RIC.
    /// </summary>
    public static void Iniciar() {
        Descargas.Cambio += (Descarga d) => {
            EscribirProgreso(d);
            // Las descargas envueltas por un GLB no se avisan aquí.
            if (Descargas.EnvueltaPorGlb(d)) return;
            foreach (long id in IdsPorRic(d.Ric)) EmitirDescarga(id, d);
        };
    }

    /// <summary>El archivo _PROGRESO de la carpeta del modelo: «porcentaje;0;0».</summary>
    public static string RutaProgreso(string dirModelo) => Path.Combine(dirModelo, "_PROGRESO");

    static void EscribirProgreso(Descarga d) {
        if (string.IsNullOrEmpty(d.Codigo)) return;
        try {
            string dir = Resolver.DirModelo(d.Codigo);
            if (!Directory.Exists(dir)) return;                   // no se crean carpetas aquí
            int pct = d.Estado == "listo" ? 100 : Math.Clamp(d.Porcentaje, 0, 100);
            File.WriteAllText(RutaProgreso(dir), pct.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";0;0");
        } catch { }   // el progreso es adorno, nunca rompe la descarga
    }

    /// <returns>(miniatura, ruta del _PROGRESO): la miniatura solo si hay id del activo.</returns>
    public static (string Thumb, string Progress) Extras(long idAsset, string dirModelo) {
        string thumb = "";
        if (idAsset > 0) thumb = Miniaturas.RutaParaProgramas(idAsset);
        return (thumb, RutaProgreso(dirModelo));
    }

    /// <summary>Los ids de los activos con este RIC. Vacía si no hay RIC o falla la consulta.</summary>
    internal static List<long> IdsPorRic(string? ric) {
        if (string.IsNullOrEmpty(ric)) return new();
        try { return Catalogo.Con(cx => {
            var ids = new List<long>();
            using var q = cx.CreateCommand();
            q.CommandText = "SELECT id FROM assets WHERE ric=$r";
            q.Parameters.AddWithValue("$r", ric);
            using var r = q.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
            return ids;
        }); } catch (Exception e) { Registro.Log("IdsPorRic: " + e.Message); return new(); }
    }

    /// <summary>Emite el estado de la descarga de un activo («descarga»).</summary>
    static void EmitirDescarga(long id, Descarga d) {
        switch (d.Estado) {
            case "listo": Sucesos.Emitir(new { evento = "descarga", id, estado = "local", porcentaje = 100 }); return;
            case "error": Sucesos.Emitir(new { evento = "descarga", id, estado = "error", porcentaje = d.Porcentaje, msg = d.Error, codigo = d.CodigoError }); return;
            case "cancelada": Sucesos.Emitir(new { evento = "descarga", id, estado = Biblioteca.EsLocal(d.Ric) ? "local" : "ninguno", porcentaje = Biblioteca.EsLocal(d.Ric) ? 100 : 0 }); return;
            default: Sucesos.Emitir(new { evento = "descarga", id, estado = "bajando", porcentaje = d.Porcentaje }); return;
        }
    }

    #region Descargar y enviar

    /// <summary>Id del activo → (id del catálogo, archivo resuelto, nombre visible). Lanza ErrorLocal si falta, no entra en el plan o no tiene fuente.</summary>
    public static (long Id, Resuelto R, string Nombre) Preparar(long id) {
        (long Id, string? Slug, string? Title, string? Ric, bool TierFree)? basico = Consultas.Basico(id);
        if (basico is null) throw new ErrorLocal(404, "NO_ENCONTRADO", "This model is not in the catalogue");
        if (Cuenta.Plan == "free" && !basico.Value.TierFree && !Cuenta.EnLanzamiento) {
            throw new ErrorLocal(403, "PLAN", "Your plan does not include this model");
        }
        if (string.IsNullOrEmpty(basico.Value.Ric)) {
            throw new ErrorLocal(404, "SIN_FUENTE", "This model is not available yet");
        }
        Resuelto r;
        try {
            r = Resolver.PorRic(basico.Value.Ric, Config.Actual.Ajustes.Motor, basico.Value.Title ?? basico.Value.Slug);
        } catch (ErrorResolver e) when (e.Estado == 404) {
            throw new ErrorLocal(404, "SIN_FUENTE", "This model is not available yet");
        } catch (ErrorResolver e) {
            throw new ErrorLocal(503, "INDICE", e.Message);
        }
        return (basico.Value.Id, r with { IdAsset = basico.Value.Id }, Resolver.NombreLegible(r));
    }

    /// <summary>El formato que se pide para el destino, o null si el modelo no tiene ninguno que este abra. Sin destino o con 3ds Max, «max».</summary>
    public static string? FormatoSiHay(Conexion? destino, string ric) {
        if (destino == null || destino.Programa == "3dsmax") return "max";
        string[] tiene = Fuentes.Formatos(ric);
        if (destino.Programa == "cinema4d") {
            return new[] { "fbx", "gltf" }.FirstOrDefault(f => destino.Formatos.Contains(f) && tiene.Contains(f));
        }
        if (destino.Programa == "maya") {
            return destino.Formatos.Contains("fbx") && tiene.Contains("fbx") ? "fbx" : null;
        }
        if (destino.Programa == "d5") {
            return PuenteD5.Formatos.FirstOrDefault(f => destino.Formatos.Contains(f) && tiene.Contains(f == "glb" ? "gltf" : f));
        }
        if (destino.Programa == "lumion") {
            // Solo FBX; el GLB va por arrastre.
            return destino.Formatos.Contains("fbx") && tiene.Contains("fbx") ? "fbx" : null;
        }
        if (destino.Programa == "rhino") {
            return PuenteRhino.Formatos.FirstOrDefault(f => destino.Formatos.Contains(f) && tiene.Contains(f == "glb" ? "gltf" : f));
        }
        if (destino.Programa == "houdini") {
            return PuenteHoudini.Formatos.FirstOrDefault(f => destino.Formatos.Contains(f) && tiene.Contains("gltf"));
        }
        if (destino.Programa == "revit") {
            return destino.Formatos.Contains("gltf") && tiene.Contains("gltf") ? "gltf" : null;
        }
        if (destino.Programa == "unreal") {
            return new[] { "gltf", "fbx" }.FirstOrDefault(f => destino.Formatos.Contains(f) && tiene.Contains(f));
        }
        if (destino.Programa == "unity") {
            return destino.Formatos.Contains("fbx") && tiene.Contains("fbx") ? "fbx" : null;
        }
        foreach (string f in destino.Formatos) {
            if ((f == "max" || f == "gltf" || f == "fbx") && tiene.Contains(f)) return f;
            if (f == "glb" && tiene.Contains("gltf")) return f;
        }
        return null;
    }

    /// <summary>Lo mismo que FormatoSiHay, y si no hay nada: «SOLO_MAX» o «SIN_FORMATO» (409).</summary>
    public static string FormatoPara(Conexion destino, string ric) =>
        FormatoSiHay(destino, ric) ?? throw (Fuentes.EsSoloMax(ric)
            ? new ErrorLocal(409, "SOLO_MAX", "This model is only available for 3ds Max")
            : new ErrorLocal(409, "SIN_FORMATO", "This model is not available for " + destino.Nombre + " yet"));

    /// <summary>No enviar al software lo que no abre: un archivo guardado en una versión de 3ds Max más nueva que la del destino.</summary>
    public static void ComprobarVersionMax(Resuelto r, Conexion? destino) {
        if (destino?.Programa != "3dsmax") return;
        int? archivo = r.AnioMax,
            software = destino.Anio;
        if (archivo is not null && software is not null && archivo > software) {
            throw new ErrorLocal(409, "MAX_ANTIGUO", $"This model needs 3ds Max {archivo} or newer. You are using 3ds Max {software}");
        }
    }

    /// <summary>
    /// Si el destino es SketchUp, la descarga lleva los extras que este necesita.
    /// </summary>
    public static bool ExtrasSketchUp(Conexion? destino) => destino?.Programa == "sketchup";

    public static void Descargar(long id, string? origen = null) {
        (_, Resuelto r, string nombre) = Preparar(id);
        Conexion? destino = Conexiones.Destino;   // el formato se elige para el destino actual
        string formato = FormatoSiHay(destino, r.Ric) ?? "max";   // sin formato para el destino: el .max
        Registro.Log($"/api/descargar {id} -> {r.Codigo} ({r.Archivo}) [{formato}]");
        Descarga d = Descargas.Iniciar(r, nombre, formato, destino?.Nombre, ExtrasSketchUp(destino), origen);
        if (d.Estado == "listo") EmitirDescarga(id, d);   // ya estaba en disco
    }

    public static void Enviar(long id, string punto, string? origen = null) {
        if (Conexiones.Destino?.Programa == "lumion") {
            throw new ErrorLocal(409, "SOLO_ARRASTRE", "Drag the thumbnail onto the Lumion window");
        }
        (_, Resuelto r, string nombre) = Preparar(id);
        Conexion destino = Conexiones.Destino ?? throw new ErrorLocal(409, "SIN_DESTINO", "No 3D software is connected");
        string formato = FormatoPara(destino, r.Ric);
        ComprobarVersionMax(r, destino);
        Registro.Log($"/api/enviar {id} -> {r.Codigo} ({r.Archivo}) [{formato}] a {destino.Software}");
        DateTime desde = DateTime.Now;   // antes del envío: solo cuentan los reportes posteriores
        Descarga d = Descargas.Iniciar(r, nombre, formato, destino.Nombre, ExtrasSketchUp(destino), origen);
        if (d.Estado == "listo") EmitirDescarga(id, d);   // ya en disco: va al software sin esperar nada
        Sucesos.Emitir(new { evento = "envio", id, estado = "enviando", programa = destino.Programa, software = destino.Software });
        _ = Task.Run(async () => {
            try {
                string dir = Resolver.DirModelo(r.Codigo, r.Titulo), thumb;
                (thumb, string progress) = Extras(id, dir);
                Dictionary<string, string> campos;
                if (formato == "max") {
                    campos = new() {
                        ["id"] = r.Codigo,
                        ["maxfile"] = Resolver.RutaMax(r),
                        ["assetdir"] = dir,
                        ["name"] = nombre,
                        ["ready"] = Path.Combine(dir, "_LISTO"),
                        ["error"] = Path.Combine(dir, "_ERROR"),
                        ["via"] = "app",
                        ["progress"] = progress,
                        ["format"] = "max",
                        ["file"] = Resolver.RutaMax(r),
                    };
                } else {
                    string? principal = await d.PrincipalListo;
                    if (principal is null) {
                        await SeguirFusionAsync(id, r.Codigo, d, desde, TimeSpan.FromMinutes(5), destino);
                        return; // hubo error: el seguimiento lo emite
                    }
                    if (destino.Programa == "d5") {
                        await EnviarAD5Async(id, r, d, destino, dir, principal);
                        return;
                    }
                    campos = CamposOtroFormato(r, nombre, dir, formato, principal, progress, "app");
                    if (destino.Programa == "revit") {
                        // Revit necesita la descarga entera antes de preparar la ruta.
                        try { await d.Tarea; } catch {}
                        if (d.Estado != "listo") {
                            await SeguirFusionAsync(id, r.Codigo, d, desde, TimeSpan.FromMinutes(5), destino);
                            return;
                        }
                        campos["file"] = await RutaParaRevitAsync(id, r, destino, Descargas.RutaPrincipal(dir, principal));
                    }
                }
                if (thumb.Length > 0) campos["thumb"] = thumb;
                if (!string.IsNullOrEmpty(punto)) campos["point"] = punto;
                bool dejada = await destino.EnqueueAsync(campos);
                Registro.Log("ENQUEUE " + r.Codigo + ": " + (dejada ? "aceptado" : destino.Nombre + " no contesta"));
                if (!dejada) {
                    Sucesos.Emitir(new { evento = "envio", id, estado = "error", msg = destino.Nombre + " did not answer", programa = destino.Programa, software = destino.Software });
                    return;
                }
                Sucesos.Emitir(new { evento = "envio", id, estado = "enviado", programa = destino.Programa, software = destino.Software });
                await SeguirFusionAsync(id, r.Codigo, d, desde, TimeSpan.FromMinutes(5), destino);
            } catch (Exception e) {
                Registro.Log("Seguimiento del envío: " + e);
                Sucesos.Emitir(new { evento = "envio", id, estado = "error", msg = e.Message, programa = destino.Programa, software = destino.Software });
            }
        });
    }
    /// <summary>
    /// D5: espera la descarga completa e importa el archivo principal por el puente de D5,
    /// emitiendo el avance de la importación.
    /// </summary>
    static async Task EnviarAD5Async(long id, Resuelto r, Descarga d, Conexion destino, string dir, string principal) {
        (string programa, string software) = Info(destino);
        try { await d.Tarea; } catch { }
        if (d.Estado != "listo") {
            Sucesos.Emitir(new { evento = "envio", id, estado = "error",
                msg = d.Error.Length > 0 ? d.Error : "The download failed", codigo = d.CodigoError,
                programa, software });
            return;
        }
        string ruta = Descargas.RutaPrincipal(dir, principal);
        DateTime inicio = DateTime.UtcNow;
        int? ultimo = null;
        DateTime ultimaEmision = DateTime.MinValue;
        try {
            Registro.Log($"D5: importar {r.Codigo} ({ruta})");
            await PuenteD5.ImportarAsync(ruta, pct => {
                DateTime ahora = DateTime.UtcNow;
                if (pct == ultimo || (pct != 100 && ahora - ultimaEmision < TimeSpan.FromMilliseconds(200))) return;
                ultimo = pct;
                ultimaEmision = ahora;
                Sucesos.Emitir(new { evento = "envio", id, estado = "enviando", programa, software, msg = new { fase = "import", pct } });
            }, CancellationToken.None, () => Sucesos.Emitir(new { evento = "envio", id, estado = "enviado", programa, software }));
            Sucesos.Emitir(new { evento = "envio", id, estado = "fusionado", tiempo = Math.Round((DateTime.UtcNow - inicio).TotalSeconds, 1), msg = "", programa, software });
        } catch (ErrorLocal e) {
            Registro.Log("D5: " + e.Codigo + ": " + e.Message);
            Sucesos.Emitir(new { evento = "envio", id, estado = "error", msg = e.Message, codigo = e.Codigo, programa, software });
        }
    }

    /// <summary>
    /// La ruta que abre el complemento de Revit: se pide al puente de Revit, y el avance de la
    /// preparación se emite como «prepare».
    /// </summary>
    static async Task<string> RutaParaRevitAsync(long id, Resuelto r, Conexion destino, string rutaGltf) {
        (string programa, string software) = Info(destino);
        int? ultimo = null;
        DateTime ultimaEmision = DateTime.MinValue;
        object cerrojo = new();    // el avance puede llegar desde varios hilos
        return await PuenteRevit.RutaParaEnviarAsync(rutaGltf, r.Codigo, pct => {
            lock (cerrojo) {
                DateTime ahora = DateTime.UtcNow;
                if (pct == ultimo || (pct != 100 && ahora - ultimaEmision < TimeSpan.FromMilliseconds(200))) return;
                ultimo = pct;
                ultimaEmision = ahora;
                Sucesos.Emitir(new { evento = "envio", id, estado = "enviando", programa, software, msg = new { fase = "prepare", pct } });
            }
        }, CancellationToken.None);
    }

    /// <summary>Los campos del envío al software para un formato que no sea el .max; «via» dice por dónde se envía.</summary>
    public static Dictionary<string, string> CamposOtroFormato(Resuelto r, string nombre, string dir,
            string formato, string principal, string progress, string via) => new() {
                ["id"] = r.Codigo,
                ["file"] = Descargas.RutaPrincipal(dir, principal),
                ["format"] = formato,
                ["assetdir"] = dir,
                ["name"] = nombre,
                ["ready"] = Path.Combine(dir, Descargas.MarcadorListo(formato)),
                ["error"] = Path.Combine(dir, Descargas.MarcadorError(formato)),
                ["via"] = via,
                ["progress"] = progress,
            };
    #endregion

    #region Arrastre

    /// <summary>
    /// Sigue un arrastre ya soltado en el software: emite «enviando» y «enviado» y espera hasta
    /// dos minutos la confirmación de la importación de cualquier software conectado.
    /// </summary>
    public static void SeguirArrastre(long id, Resuelto r, Descarga d, DateTime desde) {
        if (id <= 0) return;
        (string programa, string software) = Info(Conexiones.Destino);
        Sucesos.Emitir(new { evento = "envio", id, estado = "enviando", programa, software });
        _ = Task.Run(async () => {
            try {
                Sucesos.Emitir(new { evento = "envio", id, estado = "enviado", programa, software });
                await SeguirFusionAsync(id, r.Codigo, d, desde, TimeSpan.FromMinutes(2), null);
            } catch (Exception e) {
                Registro.Log("Seguimiento del arrastre: " + e);
                Sucesos.Emitir(new { evento = "envio", id, estado = "error", msg = e.Message, programa, software });
            }
        });
    }

    /// <summary>El programa y el software de la conexión, para acompañar cada aviso del envío.</summary>
    public static (string? Programa, string? Software) Info(Conexion? c) => (c?.Programa, c?.Software);
    #endregion

    #region Seguimiento de la fusión

    static async Task SeguirFusionAsync(long id, string codigo, Descarga d, DateTime desde, TimeSpan plazo, params Conexion[] candidatas) {
        DateTime? limite = null;
        string? faseUlt = null;
        int? pctUlt = null;
        bool hayUlt = false;
        DateTime ultimaEmision = DateTime.MinValue;
        int siguiente = 400;
        while (true) {
            if (limite is null && d.Tarea.IsCompleted) {
                if (d.Estado != "listo") {
                    Conexion? o = candidatas?.FirstOrDefault() ?? Conexiones.Destino;
                    (string programa, string software) = Info(o);
                    Sucesos.Emitir(new { evento = "envio", id, estado = "error", msg = d.Error.Length > 0 ? d.Error : "The download failed", codigo = d.CodigoError, programa, software });
                    return;
                }
                limite = DateTime.UtcNow + plazo;
            }
            if (limite is not null && DateTime.UtcNow >= limite) break;
            await Task.Delay(siguiente);
            Conexion[] donde = candidatas ?? Conexiones.Lista().ToArray();
            JsonElement?[] estados = await Task.WhenAll(donde.Select(c => c.StateAsync()));
            siguiente = estados.Any(e => e is not null) || donde.Length == 0 ? 400 : 1000;   // 400 ms si alguno contesta o no hay destinos; 1 s si ninguno contesta
            for (int i = 0; i < donde.Length; i++) {
                if (estados[i] is not { } st) continue;
                // El reporte final del software: solo cuenta el de este modelo y posterior al envío.
                if (limite is not null && st.TryGetProperty("last", out JsonElement last) && last.ValueKind == JsonValueKind.Object
                        && last.TryGetProperty("id", out JsonElement lid) && lid.ValueKind == JsonValueKind.String && lid.GetString() == codigo
                        && last.TryGetProperty("when", out JsonElement lw) && lw.ValueKind == JsonValueKind.String
                        && DateTime.TryParse(lw.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime cuando)
                        && cuando >= desde.AddSeconds(-1)) {
                    bool ok = last.TryGetProperty("ok", out JsonElement o) && o.ValueKind == JsonValueKind.True;
                    int objects = last.TryGetProperty("objects", out JsonElement oo) && oo.ValueKind == JsonValueKind.Number ? oo.GetInt32() : 0;
                    int missing = last.TryGetProperty("missing", out JsonElement m) && m.ValueKind == JsonValueKind.Array ? m.GetArrayLength() : 0;
                    double tiempo = last.TryGetProperty("msTotal", out JsonElement tt) && tt.ValueKind == JsonValueKind.Number ? Math.Round(tt.GetDouble() / 1000.0, 1) : 0;
                    string perr = last.TryGetProperty("error", out JsonElement er) && er.ValueKind == JsonValueKind.String ? (er.GetString() ?? "") : "";
                    (string programa, string software) = Info(donde[i]);
                    Sucesos.Emitir(new { evento = "envio", id, estado = ok ? "fusionado" : "error", objects, missing, tiempo, msg = perr, programa, software });
                    return;
                }
                // Progreso vivo de la importación: fase y porcentaje del modelo que se está importando.
                if (st.TryGetProperty("current", out JsonElement cur) && cur.ValueKind == JsonValueKind.Object
                        && cur.TryGetProperty("id", out JsonElement cid) && cid.ValueKind == JsonValueKind.String
                        && cid.GetString() == codigo
                        && cur.TryGetProperty("phase", out JsonElement cph) && cph.ValueKind == JsonValueKind.String) {
                    string fase = cph.GetString() ?? "";
                    int? pct = cur.TryGetProperty("pct", out JsonElement cp) && cp.ValueKind == JsonValueKind.Number
                            && cp.TryGetDouble(out double valor) ? (int)Math.Clamp(Math.Round(valor), 0, 100) : null;
                    DateTime ahora = DateTime.UtcNow;
                    // Sin repetidos y como mucho una emisión cada 200 ms.
                    if (hayUlt && fase == faseUlt && pct == pctUlt) continue;
                    if (ahora - ultimaEmision < TimeSpan.FromMilliseconds(200)) continue;
                    hayUlt = true;
                    faseUlt = fase;
                    pctUlt = pct;
                    ultimaEmision = ahora;
                    (string programa, string software) = Info(donde[i]);
                    Sucesos.Emitir(new { evento = "envio", id, estado = "enviando", programa, software, msg = new { fase, pct } });
                }
            }
        }
        Conexion? cola = candidatas?.FirstOrDefault() ?? Conexiones.Destino;
        (string programaCola, string softwareCola) = Info(cola);
        Sucesos.Emitir(new { evento = "envio", id, estado = "error", msg = (cola?.Nombre ?? "The 3D software") + " did not confirm the import", programa = programaCola, software = softwareCola });
    }
    #endregion
}
