using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RalleNo;

/// <summary>
/// Conector de Velberex para Rhino, <c>velberex_connector.rhp</c>, instalado como paquete de plugin de Rhino.
/// <list type="bullet">
/// <item>El estado de activación es el fichero, no un marcador de Velberex. El conector está en
///       <c>%APPDATA%\McNeel\Rhinoceros\packages\{rhino}.0\3dskyhub\&lt;ver&gt;\</c> (o no está), y
///       <c>manifest.txt</c> del paquete dice qué carpeta de versión vale.</item>
/// <item>Las versiones se saben preguntándole al .exe (<see cref="FileVersionInfo"/>), con los exes que
///       declara el registro y los de las carpetas <c>Rhino *</c> de Program Files. Solo cuentan las
///       versiones de <see cref="Admitidas"/>.</item>
/// <item>El conector no se reescribe en sitio: se escribe aparte y se sustituye con un renombrado.
///       Si un fichero está bloqueado (Rhino abierto) se informa con un error 409.</item>
/// </list>
/// </summary>
public static class PuenteRhino {
	/// <summary>Fichero del conector. La extensión <c>.rhp</c> es la que Rhino busca en un paquete de plugin.</summary>
	public const string Fichero = "velberex_connector.rhp";

	/// <summary>Manifiesto del paquete, del que se lee la versión del conector.</summary>
	public const string Manifiesto = "manifest.yml";

	/// <summary>Nombre de la carpeta del paquete de plugin de Rhino.</summary>
	public const string Carpeta = "3dskyhub";

	/// <summary>
	/// Raíz de los paquetes de Rhino. En pruebas se cambia con <c>VELBEREX_BETA_RHINO_PAQUETES</c>.
	/// </summary>
	private static string Raiz =>
		Environment.GetEnvironmentVariable("VELBEREX_BETA_RHINO_PAQUETES")
			is { Length: > 0 } a ? a
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "McNeel",
				"Rhinoceros", "packages");

	/// <summary>
	/// Modo pruebas: las versiones instaladas o abiertas se fijan con
	/// <c>VELBEREX_BETA_RHINO_VERSIONES</c> o <c>VELBEREX_BETA_RHINO_ABIERTAS</c>.
	/// </summary>
	private static bool ModoPruebas =>
		Environment.GetEnvironmentVariable("VELBEREX_BETA_RHINO_VERSIONES") is not null
			|| Environment.GetEnvironmentVariable("VELBEREX_BETA_RHINO_ABIERTAS") is not null;

	public static readonly string[] Formatos = { "fbx", "glb" };

	/// <summary>Versiones principales de Rhino que el conector admite.</summary>
	public static readonly int[] Admitidas = {
		9,
	};

	// Las versiones válidas en el nombre de la carpeta de packages.
	private static readonly Regex VersionPaquete = new(@"^[0-9A-Za-z][0-9A-Za-z.+\-]{0,31}$",
		RegexOptions.Compiled);

	// version en manifest.yml (YAML líneas)
	private static readonly Regex LineaVersionYml = new(@"^\s*version\s*:\s*['""]?([^'""\s#]+)",
		RegexOptions.Multiline | RegexOptions.Compiled);

	// rhino.exe en carpeta
	private static readonly Regex RhinoEnRuta = new(@"\\Rhino (\d+)\\",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>Si es una versión de Rhino que el cuadro acepta.</summary>
	public static bool VersionValida(string? v) =>
		v is not null && Regex.IsMatch(v, @"^\d{1,2}$")
		&& Admitidas.Contains(int.Parse(v));

	/// <summary>Carpeta del paquete para la versión: <c>packages/{rhino}.0/3dskyhub</c>.</summary>
	public static string DirPaquete(string version) => Path.Combine(Raiz, $"{version}.0", Carpeta);

	/// <summary>Versión del conector que anuncia <c>manifest.txt</c> del paquete, o <c>null</c> si no hay conector.</summary>
	public static string? VersionInstalada(string version)
	{
		try
		{
			string fichero = Path.Combine(DirPaquete(version), "manifest.txt");
			if (!File.Exists(fichero)) return null;
			string? leida = File.ReadLines(fichero)
				.Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0);
			return leida is not null && VersionPaquete.IsMatch(leida) ? leida : null;
		}
		catch { return null; }
	}

	/// <summary>Si el paquete tiene conector (con lo que Rhino lo carga).</summary>
	public static bool TieneConector(string version)
	{
		if (!VersionValida(version)) return false;
		string? v = VersionInstalada(version);
		return v is not null && File.Exists(Path.Combine(DirPaquete(version), v, Fichero));
	}

	/// <summary>
	/// Versión del conector según el manifest.yml que trae la app junto al conector, o <c>null</c> si
	/// falta o no dice una versión válida.
	/// </summary>
	public static string? VersionApp(string version)
	{
		try
		{
			string fichero = Path.Combine(DirOrigen(version), Manifiesto);
			if (!File.Exists(fichero)) return null;
			var m = LineaVersionYml.Match(File.ReadAllText(fichero));
			return m.Success && VersionPaquete.IsMatch(m.Groups[1].Value) ? m.Groups[1].Value : null;
		}
		catch { return null; }
	}

	/// <summary>
	/// Las versiones admitidas de Rhino instaladas, de la más reciente a la más antigua. Se buscan los
	/// exes que declara el registro y los de las carpetas <c>Rhino *</c> de Program Files, y a cada uno
	/// se le pregunta su versión principal.
	/// </summary>
	public static List<string> Instaladas()
	{
		var versiones = new HashSet<int>();
		try
		{
			// Pruebas: las versiones se fijan con esta variable.
			if (Environment.GetEnvironmentVariable("VELBEREX_BETA_RHINO_VERSIONES") is { } fijas)
			{
				foreach (string s in fijas.Split(',',
					         StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
					if (int.TryParse(s, out int n)) versiones.Add(n);
				return versiones.Where(n => Admitidas.Contains(n)).OrderByDescending(n => n)
					.Select(n => n.ToString()).ToList();
			}

			if (!ModoPruebas)
			{
				var exes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				AnadeDeRegistro(exes);

				// Las que hay instaladas en Program Files, por si el registro no las declara.
				string? progs = Environment.GetEnvironmentVariable("ProgramFiles");
				if (!string.IsNullOrEmpty(progs) && Directory.Exists(progs))
					foreach (string carpeta in Directory.EnumerateDirectories(progs, "Rhino *"))
						exes.Add(Path.Combine(carpeta, "System", "Rhino.exe"));

				foreach (string exe in exes)
					if (MayorDeExe(exe) is { } n) versiones.Add(n);
			}
		}
		catch (Exception ex)
		{
			Registro.Log($"Versiones de Rhino: {ex.Message}");
		}

		return versiones.Where(n => Admitidas.Contains(n))
			.OrderByDescending(n => n).Select(n => n.ToString()).ToList();
	}

	/// <summary>
	/// La versión principal del exe, o <c>null</c> si el exe no existe o no declara una versión mayor que 0.
	/// </summary>
	private static int? MayorDeExe(string exe)
	{
		try
		{
			if (!File.Exists(exe)) return null;

			int n = FileVersionInfo.GetVersionInfo(exe).FileMajorPart;
			return n > 0 ? n : null;
		}
		catch { return null; }
	}

	/// <summary>Los exe de Rhino que declara el registro de McNeel.</summary>
	private static void AnadeDeRegistro(HashSet<string> exes)
	{
		if (!OperatingSystem.IsWindows()) return;

		// Vistas de 64 y de 32 bits.
		foreach (var vista in new[] { RegistryView.Registry64, RegistryView.Registry32 })
		{
			try
			{
				using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vista);
				using var raiz = hklm.OpenSubKey(@"SOFTWARE\McNeel\Rhinoceros");
				if (raiz is null) continue;
				foreach (string sub in raiz.GetSubKeyNames())
				{
					try
					{
						using var inst = raiz.OpenSubKey(sub + @"\Install");
						if (inst?.GetValue("ExePath") is not string exe) continue;
						string limpio = exe.Trim().Trim('"');
						if (limpio.Length > 0) exes.Add(limpio);
					}
					catch { }
				}
			}
			catch (Exception ex)
			{
				Registro.Log($"Registro de Rhino: {ex.Message}");
			}
		}
	}

	/// <summary>Versiones de Rhino que se abren ahora mismo en este equipo.</summary>
	public static HashSet<string> Abiertas()
	{
		try
		{
			string? varEnv = Environment.GetEnvironmentVariable("VELBEREX_BETA_RHINO_ABIERTAS");
			if (varEnv is not null)
				return varEnv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
					.ToHashSet();

			// En modo pruebas no se miran los procesos reales.
			if (ModoPruebas) return [];

			var abiertas = new HashSet<string>();
			foreach (Process p in Process.GetProcessesByName("Rhino"))
			{
				using (p)
				{
					try
					{
						string exe = ProcesoRuta.De(p) ?? "";
						int? n = MayorDeExe(exe);
						if (n is null && RhinoEnRuta.Match(exe) is { Success: true } m)
							n = int.Parse(m.Groups[1].Value);
						if (n is not null) abiertas.Add(n.Value.ToString());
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
	/// Activa o desactiva el conector de la versión elegida, que debe estar admitida e instalada.
	/// Activar copia el conector y su manifiesto al paquete (<see cref="Instala"/>); desactivar quita el
	/// paquete (<see cref="Quita"/>). Si Rhino tiene los ficheros bloqueados se responde 409.
	/// </summary>
	public static Task PonerAsync(string version, bool activo)
	{
		if (!VersionValida(version))
			throw new ErrorLocal(400, "PARAMETRO", "«version» debe ser como \"9\"");

		if (!Instaladas().Contains(version))
			throw new ErrorLocal(404, "SIN_RHINO_INSTALADO", $"Rhino {version} was not found");

		if (activo) Instala(version);
		else Quita(version);
		return Task.CompletedTask;
	}

	/// <summary>Error por conector cargado en Rhino: se rehace tras cerrar Rhino.</summary>
	private static ErrorLocal Bloqueado() => new(409, "RHINO_ABIERTO", "Close Rhino and try again");

	/// <summary>
	/// Copia el fichero junto a su destino aparte y lo cambia de nombre sobre él, para que nunca haya
	/// un destino a medio copiar. Un destino idéntico al origen se deja estar.
	/// </summary>
	internal static void CopiaAtomica(string origen, string destino)
	{
		if (File.Exists(destino)
		    && new FileInfo(destino).Length == new FileInfo(origen).Length
		    && File.ReadAllBytes(destino).AsSpan().SequenceEqual(File.ReadAllBytes(origen)))
			return;

		string tmp = destino + ".tmp";
		try
		{
			File.Copy(origen, tmp, true);
			File.Move(tmp, destino, true);
		}
		catch
		{
			try { File.Delete(tmp); } catch { }
			throw;
		}
	}

	/// <summary>Carpeta junto a la app con la versión de Rhino <c>conectores\rhino\rhino&lt;ver&gt;\</c>.</summary>
	private static string DirOrigen(string version) =>
		Path.Combine(AppContext.BaseDirectory, "conectores", "rhino", "rhino" + version);

	/// <summary>Copia el conector y su manifiesto al paquete y lo anuncia en <c>manifest.txt</c>.</summary>
	internal static void Instala(string version)
	{
		string origen = DirOrigen(version);
		string fichero = Path.Combine(origen, Fichero);
		string manifiesto = Path.Combine(origen, Manifiesto);
		foreach (string f in new[] { fichero, manifiesto })
			if (!File.Exists(f))
				throw new ErrorLocal(500, "SIN_CONECTOR",
					$"Falta conectores\\rhino\\rhino{version}\\{Path.GetFileName(f)} junto a la app");

		// La versión del paquete se lee del manifest.yml que trae la app.
		string versionConector = VersionApp(version)
		                  ?? throw new ErrorLocal(500, "SIN_CONECTOR",
			                  $"conectores\\rhino\\rhino{version}\\{Manifiesto} no dice su versión");

		string paquete = DirPaquete(version);
		string carpeta = Path.Combine(paquete, versionConector);
		// Una carpeta nueva se borra si el copiado falla; una que ya existía se deja.
		bool habiaConector = Directory.Exists(carpeta);

		try
		{
			Directory.CreateDirectory(carpeta);
			CopiaAtomica(fichero, Path.Combine(carpeta, Fichero));
			CopiaAtomica(manifiesto, Path.Combine(carpeta, Manifiesto));

			// manifest.txt va el último, cuando la carpeta ya está completa.
			string manifiestoTxt = Path.Combine(paquete, "manifest.txt");
			string temporal = manifiestoTxt + ".tmp";
			try
			{
				File.WriteAllText(temporal, versionConector + "\n", new System.Text.UTF8Encoding(false));
				File.Move(temporal, manifiestoTxt, true);
			}
			catch
			{
				try { File.Delete(temporal); } catch { }
				throw;
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			if (!habiaConector)
				try { Directory.Delete(carpeta, true); } catch { }
			Registro.Log($"Conector de Rhino {version}: no se pudo instalar: {ex.Message}");
			throw Bloqueado();
		}

		// Se borran las carpetas de otras versiones del conector que queden en el paquete.
		try
		{
			foreach (string otra in Directory.EnumerateDirectories(paquete))
				if (!string.Equals(Path.GetFileName(otra), versionConector, StringComparison.OrdinalIgnoreCase))
					try { Directory.Delete(otra, true); } catch { }
		}
		catch { }

		Registro.Log($"Conector instalado en Rhino {version} ({versionConector})");
	}

	/// <summary>Quita el paquete del conector de esa versión de Rhino.</summary>
	private static void Quita(string version)
	{
		string paquete = DirPaquete(version);
		if (!Directory.Exists(paquete)) return;

		// Se aparta a un lado y se borra luego. Si no se puede apartar (Rhino abierto), se responde 409.
		string aparte = paquete + ".quitando";
		try
		{
			if (Directory.Exists(aparte))
				Directory.Delete(aparte, true);
			Directory.Move(paquete, aparte);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Registro.Log($"Conector de Rhino {version}: no se pudo quitar: {ex.Message}");
			throw Bloqueado();
		}

		try { Directory.Delete(aparte, true); }
		catch (Exception ex)
		{
			Registro.Log($"Restos del conector de Rhino (sin manifest.txt, Rhino los borra): {ex.Message}");
		}
		Registro.Log($"Conector quitado de Rhino {version}");
	}

	/// <summary>
	/// Pone en el paquete el conector que trae la app cuando el instalado es de otra versión o distinto.
	/// Si la app no trae su manifest.yml no se hace nada. Los errores solo se anotan.
	/// </summary>
	public static void Refresca(string version)
	{
		try
		{
			string? versionEnApp = VersionApp(version);
			if (versionEnApp is null)
			{
				Registro.Log($"Conector de Rhino {version}: la app no trae su manifest.yml; no se refresca");
				return;
			}

			string? instalada = VersionInstalada(version);
			string origen = Path.Combine(DirOrigen(version), Fichero);
			string destino = Path.Combine(DirPaquete(version), versionEnApp, Fichero);

			if (instalada == versionEnApp && File.Exists(destino) && File.Exists(origen)
				&& File.ReadAllBytes(destino).AsSpan().SequenceEqual(File.ReadAllBytes(origen)))
				return;

			Instala(version);
		}
		catch (ErrorLocal ex)
		{
			Registro.Log($"Conector de Rhino {version}: no se pudo actualizar: {ex.Message}");
		}
		catch (Exception ex)
		{
			Registro.Log($"Conector de Rhino {version}: no se pudo actualizar: {ex.Message}");
		}
	}
}
