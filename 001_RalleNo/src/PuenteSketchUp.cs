using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RalleNo;

/// <summary>
/// Conector de Velberex para SketchUp, <c>velberex_connector.rb</c>.
/// <para>
/// Su estado es el mismo fichero, sin marcador: se copia a la carpeta <c>Plugins</c> del perfil
/// (<c>%APPDATA%\SketchUp\SketchUp AAAA\SketchUp\Plugins</c>), que SketchUp carga al arrancar.
/// </para>
/// <para>
/// Se admiten los perfiles desde SketchUp 2024 en adelante.
/// </para>
/// </summary>
public static class PuenteSketchUp
{
	/// <summary>Fichero del conector. La extensión <c>.rb</c> es la que SketchUp lee en su carpeta <c>Plugins</c>.</summary>
	public const string Fichero = "velberex_connector.rb";

	/// <summary>Perfil más antiguo que el conector acepta (SketchUp 2024).</summary>
	public const int AnioMin = 2024;

	private static readonly Regex Anio4 = new(@"^\d{4}$", RegexOptions.Compiled);

	private static readonly Regex AnioEnTexto = new(@"\b(20\d{2})\b", RegexOptions.Compiled);

	private static readonly Regex CarpetaPrograma = new(@"^SketchUp (\d{4})$",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private static readonly Regex AnioEnRuta = new(@"SketchUp (\d{4})",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private static string Raiz =>
		Environment.GetEnvironmentVariable("VELBEREX_BETA_SKETCHUP_BASE")
			is { Length: > 0 } a ? a
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SketchUp");

	// Pruebas: con esta variable las instalaciones se buscan en esa carpeta y no en el registro ni en Program Files.
	private static string? RaizProgramas =>
		Environment.GetEnvironmentVariable("VELBEREX_BETA_SKETCHUP_PROGRAMAS")
			is { Length: > 0 } a ? a
			: null;

	/// <summary>Carpeta de perfil de la versión, p. ej. <c>%APPDATA%\SketchUp\SketchUp 2025</c>.</summary>
	public static string DirPerfil(string version) => Path.Combine(Raiz, "SketchUp " + version);

	/// <summary>Carpeta del perfil donde SketchUp lee los plugins: <c>SketchUp AAAA\SketchUp\Plugins</c>.</summary>
	public static string DirPlugins(string version) => Path.Combine(DirPerfil(version), "SketchUp", "Plugins");

	private static string Destino(string version) => Path.Combine(DirPlugins(version), Fichero);

	/// <summary>Si es un perfil de SketchUp que el conector acepta (2024 y posteriores).</summary>
	public static bool VersionValida(string? v) =>
		v is not null && Anio4.IsMatch(v) && int.Parse(v) is var a && a >= AnioMin && a <= 2100;

	/// <summary>Si en la carpeta hay SketchUp.exe (directo o en <c>SketchUp</c>).</summary>
	private static bool TieneExe(string carpeta)
	{
		try
		{
			return File.Exists(Path.Combine(carpeta, "SketchUp.exe"))
				|| File.Exists(Path.Combine(carpeta, "SketchUp", "SketchUp.exe"));
		}
		catch { return false; }
	}

	/// <summary>
	/// Suma el año de cada subcarpeta con nombre <c>SketchUp AAAA</c> (sin distinguir mayúsculas) que
	/// tenga su exe.
	/// </summary>
	private static void AnadeDeCarpeta(string raiz,HashSet<int> anios)
	{
		if (!Directory.Exists(raiz)) return;
		foreach (string d in Directory.EnumerateDirectories(raiz))
		{
			Match m = CarpetaPrograma.Match(Path.GetFileName(d));
			if (m.Success && TieneExe(d)) anios.Add(int.Parse(m.Groups[1].Value));
		}
	}

	/// <summary>Los SketchUp que aparecen en la desinstalación de Windows.</summary>
	private static void AnadeDeRegistro(HashSet<int> anios)
	{
		if (!OperatingSystem.IsWindows()) return;

		// Vistas de 64 y de 32 bits.
		foreach (var vista in new[] { RegistryView.Registry64, RegistryView.Registry32 })
		{
			try
			{
				using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vista);
				using RegistryKey? uninstall = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
				if (uninstall is null) continue;
				foreach (string sub in uninstall.GetSubKeyNames())
				{
					try
					{
						using RegistryKey? clave = uninstall.OpenSubKey(sub);
						if (clave?.GetValue("DisplayName") is not string nombre) continue;
						if (!nombre.StartsWith("SketchUp", StringComparison.OrdinalIgnoreCase)) continue;
						if (clave.GetValue("InstallLocation") is not string dir) continue;
						dir = dir.Trim();
						if (dir.Length == 0) continue;

						// El año sale del nombre mostrado; solo cuenta si la carpeta tiene el exe.
						Match m = AnioEnTexto.Match(nombre);
						if (!m.Success) continue;
						if (TieneExe(dir.Trim('"'))) anios.Add(int.Parse(m.Groups[1].Value));
					}
					catch { }
				}
			}
			catch (Exception ex)
			{
				Registro.Log($"Registro de SketchUp: {ex.Message}");
			}
		}
	}

	/// <summary>
	/// Los SketchUp instalados, ordenados del más reciente al más antiguo. En producción se miran el
	/// registro y Program Files; en pruebas, la carpeta de <c>VELBEREX_BETA_SKETCHUP_PROGRAMAS</c>.
	/// </summary>
	public static List<string> Instaladas()
	{
		var anios = new HashSet<int>();
		try
		{
			string? programas = RaizProgramas;
			if (programas is not null)
			{
				AnadeDeCarpeta(programas, anios);
			}
			else
			{
				AnadeDeRegistro(anios);
				string? progs = Environment.GetEnvironmentVariable("ProgramFiles");
				if (!string.IsNullOrEmpty(progs))
					AnadeDeCarpeta(Path.Combine(progs, "SketchUp"), anios);
			}
		}
		catch (Exception ex)
		{
			Registro.Log($"Versiones de SketchUp: {ex.Message}");
		}

		return anios.Where(a => a >= AnioMin && a <= 2100)
			.OrderByDescending(a => a).Select(a => a.ToString()).ToList();
	}

	/// <summary>Si el conector ya está colocado en ese perfil.</summary>
	public static bool TieneConector(string version) => File.Exists(Destino(version));

	/// <summary>
	/// Los SketchUp abiertos ahora mismo en este equipo, por el año que aparece en la ruta de su exe.
	/// </summary>
	public static HashSet<string> Abiertas()
	{
		// Pruebas igual que en PuenteRhino.Abiertas.
		try
		{
			if (Environment.GetEnvironmentVariable("VELBEREX_BETA_SKETCHUP_ABIERTAS") is { } varEnv)
				return varEnv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
					.ToHashSet();

			var abiertas = new HashSet<string>();
			foreach (Process p in Process.GetProcessesByName("SketchUp"))
			{
				using (p)
				{
					try
					{
						if (AnioEnRuta.Match(ProcesoRuta.De(p) ?? "") is { Success: true } m)
							abiertas.Add(m.Groups[1].Value);
					}
					catch { } // con procesos que no se pueden abrir
				}
			}

			return abiertas;
		}
		catch
		{
			return [];
		}
	}

	/// <summary>
	/// Activa o desactiva el conector de la versión elegida: lo copia a la carpeta <c>Plugins</c> del
	/// perfil o lo borra de ella.
	/// </summary>
	public static Task PonerAsync(string version, bool activo)
	{
		if (!VersionValida(version))
			throw new ErrorLocal(400, "PARAMETRO", "«version» debe ser como \"2025\" (2024 o posterior)");

		if (!Instaladas().Contains(version))
			throw new ErrorLocal(404, "SIN_SKETCHUP_INSTALADO", $"SketchUp {version} was not found");

		string destino = Destino(version);
		if (activo)
		{
			string fichero = Path.Combine(AppContext.BaseDirectory, "conectores", "sketchup", Fichero);
			if (!File.Exists(fichero))
				throw new ErrorLocal(500, "SIN_CONECTOR", @"Falta conectores\sketchup\velberex_connector.rb junto a la app");

			Directory.CreateDirectory(DirPlugins(version));

			// Sustitución atómica: se copia aparte y se renombra sobre el destino.
			string tmp = destino + ".tmp";
			File.Copy(fichero, tmp, true);
			File.Move(tmp, destino, true);
			Registro.Log($"Conector instalado en SketchUp {version}");
		}
		else
		{
			if (File.Exists(destino)) File.Delete(destino);
			Registro.Log($"Conector quitado de SketchUp {version}");
		}
		return Task.CompletedTask;
	}
}
