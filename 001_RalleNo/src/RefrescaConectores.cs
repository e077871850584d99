namespace RalleNo;

/// <summary>Conectores instalados en apps (SketchUp, Blender, Cinema 4D, Maya, Rhino,
/// Houdini, Revit, Unreal, Unity): se vuelven a escribir, cuando han cambiado, con la
/// copia que trae la versión instalada de la app.</summary>
public static class RefrescaConectores
{
    private static readonly object Cerrojo = new();

    /// <summary>Lanza «Ejecutar» en una tarea aparte.</summary>
    public static void EnSegundoPlano() => Task.Run(Ejecutar);

    /// <summary>Una app a la vez, y cada una en su «try» propio: si Blender no puede leer o
    /// escribir su copia, no se cuelan en el mismo aviso Unreal, Unity ni el resto.</summary>
    public static void Ejecutar()
    {
        lock (Cerrojo)
        {
            try
            {
                foreach (var version in PuenteSketchUp.Instaladas().Where(PuenteSketchUp.TieneConector).ToList())
                    Refresca("SketchUp " + version, "sketchup", "velberex_connector.rb",
                        Path.Combine(PuenteSketchUp.DirPlugins(version), "velberex_connector.rb"));
            }
            catch (Exception ex) { Registro.Log("Refresco de conectores de SketchUp: " + ex.Message); }

            try
            {
                foreach (var version in PuenteBlender.Instaladas().Where(PuenteBlender.TieneConector).ToList())
                    Refresca("Blender " + version, "blender", "velberex_connector.py",
                        Path.Combine(PuenteBlender.DirArranque(version), "velberex_connector.py"));
            } catch (Exception ex) { Registro.Log("Refresco de conectores de Blender: " + ex.Message); }

            try
            {
                foreach (var version in PuenteCinema4D.Instaladas())
                    foreach (var carpeta in PuenteCinema4D.Instalados(version))
                        Refresca("Cinema 4D " + version, "cinema4d", "velberex_connector.pyp", carpeta);
            } catch (Exception ex) { Registro.Log("Refresco de conectores de Cinema 4D: " + ex.Message); }

            try
            {
                foreach (var version in PuenteMaya.Instaladas().Where(PuenteMaya.TieneConector).ToList())
                    foreach (var (fuente, destino) in PuenteMaya.Ficheros(version))
                        Refresca("Maya " + version, "maya", fuente, destino);
            } catch (Exception ex) { Registro.Log("Refresco de conectores de Maya: " + ex.Message); }

            try
            {
                foreach (var version in PuenteRhino.Instaladas().Where(PuenteRhino.TieneConector).ToList())
                    PuenteRhino.Refresca(version);
            } catch (Exception ex) { Registro.Log("Refresco de conectores de Rhino: " + ex.Message); }

            try
            {
                foreach (var versión in PuenteHoudini.Instaladas())
                    PuenteHoudini.Refresca(versión);
            } catch (Exception ex) { Registro.Log("Refresco de conectores de Houdini: " + ex.Message); }

            try
            {
                foreach (var version in PuenteRevit.Instaladas().Where(PuenteRevit.TieneConector).ToList())
                    PuenteRevit.Refresca(version);
            } catch (Exception ex) { Registro.Log("Refresco de conectores de Revit: " + ex.Message); }

            try
            {
                if (PuenteUnreal.Instaladas().Count > 0)
                    PuenteUnreal.Refresca();
            }
            catch (Exception ex) { Registro.Log("Refresco de conectores de Unreal Engine: " + ex.Message); }

            try
            {
                foreach (var version in PuenteUnity.Instaladas())
                    foreach (var p in PuenteUnity.ProyectosAbiertos(version, null))
                        if (PuenteUnity.TieneConector(p.Ruta) && PuenteUnity.NecesitaActualizar(p.Ruta))
                        {
                            PuenteUnity.InstalaEn(p.Ruta);
                            Registro.Log("Conector de Unity " + version + " actualizado en el proyecto abierto: " + p.Ruta);
                        }
            }
            catch (Exception ex) { Registro.Log("Refresco de conectores de Unity: " + ex.Message); }
        }
    }

    /// <summary>Copia el conector que trae la app sobre el destino si difiere, pasando por
    /// un «.tmp»; lo que no se puede escribir se anota en el registro y se deja como estaba.</summary>
    private static void Refresca(string nombre, string carpetaApp, string fichero, string destino)
    {
        try
        {
            var fuente = Path.Combine(AppContext.BaseDirectory, "conectores", carpetaApp, fichero);
            if (!File.Exists(fuente)) { Registro.Log($"Conector de {nombre}: la app no trae {fichero}; no se refresca"); return; }
            var nuevo = File.ReadAllBytes(fuente);
            if (File.Exists(destino) && File.ReadAllBytes(destino).AsSpan().SequenceEqual(nuevo)) return;
            var tmp = destino + ".tmp";
            try { File.WriteAllBytes(tmp, nuevo); File.Move(tmp, destino, true); }
            catch { try { File.Delete(tmp); } catch { } throw; }
            Registro.Log("Conector de " + nombre + " actualizado");
        }
        catch (Exception ex) { Registro.Log("Conector de " + nombre + ": no se pudo actualizar: " + ex.Message); }
    }
}
