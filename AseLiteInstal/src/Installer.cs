using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using AseLiteInstalUtils;

/// <summary>
/// Aplicación que gestiona la instalación de la versiones de AseLite.
/// </summary>
public static class Installer 
{
	/// <summary>
	/// Ruta de la carpeta en la que se encuentra el ejecutable del instalador.
	/// </summary>
	private static string m_path_app;

	/// <summary>
	/// Ruta en la que están los datos de instalación de AseLite. Se lee del app.config como ruta relativa
	/// a la carpeta del ejecutable.
	/// </summary>
	private static string m_path_install;

	/// <summary>
	/// Nombre del zip que contiene la instalación de AseLite.
	/// </summary>
	private static string m_nombre_zip;

	/// <summary>
	/// Datos de la versión de AseLite que queremos instalar.
	/// Se obtienen accediendo a la propiedades del fichero zip de instalación.
	/// </summary>
	private static Version m_version_aselite;

	/// <summary>
	/// Ruta en la que queremos realizar la instalación de AseLite:
	/// Se lee del app.config como ruta relativa a la carpeta del ejecutable.
	/// </summary>
	private static string m_path_aselite;

	/// <summary>
	/// Ventana de progreso de la instalación.
	/// </summary>
	private static ProgressForm m_main;

	/// <summary>
	/// Indica si se trata de la última actualización; en ese caso se fuerza la instalación.
	/// </summary>
	private static bool m_last_update = false;

	/// <summary>
	/// Indica se la aplicación debe grabar el log de depuración.
	/// </summary>
	private static bool m_save_log = true;

	/// <summary>
	/// Método principal que gestiona todo el proceso de instalación de AseLite:
	/// </summary>
	/// <param name="args">Argumentos de entrada de la aplicación. Admitimos dos posibles valores:
	/// uno indica que se trata de la última actualizacion y otro indica que no se grabe el log de seguimiento en disco.
	/// </param>
	/// <param name="main">Ventana de progreso</param>
	public static void Run(string[] args, ProgressForm main)
	{
		//Cambiamos el directorio actual (normalmente será system32) a la ruta en la que se encuentra el .exe
		string current_directory = Setup.ChangeCurrentPath();
		// A null return means the working directory was not changed, so the method returns before
		// taking the lock and before the final restore.
		if (current_directory==null)
		{
			//No podemos establecer el path actual: abortamos el proceso de instalación.
			return;
		}

		// Everything below runs only when the lock is obtained. If it is not, the only remaining
		// step is restoring the working directory.
		if (ConcurrencyManager.ActivarBloqueoConcurrencia())
		{
			//Guardamos la ventana de progreso para poder notificar el avance de 
			//las tareas de instalación.
			m_main = main;
			// If the settings fail to load, installation is skipped, but the progress bar still
			// reaches 100, the log is closed and the lock is released.
			if (Seteos(args))
			{
				bool resultado_ok = true;
				//Primer paso: comprobar si hay que instalar AseLite o ya está actualizado
				ReportProgress(5, Resources.ChequeandoVersiones);

				//Comparamos el número de version de AseLite instalado con el almacenado en el zip: si son diferentes
				//extraemos los ficheros del zip y lo copiamos encima de nuestro AseLite
				//Forzamos la instalacion si se trata de la última actualizacion
				if (Setup.TestInstalacion(m_path_install, m_nombre_zip, m_path_aselite) || m_last_update)
				{
					// The install target comes from Setup.GetApplicationPath, not from
					// m_path_aselite, which was read in Seteos.
					string aselite_path = Setup.GetApplicationPath();

					if (m_last_update)
					{
						Log.AddTimed(String.Format(Resources.ForzandoInstalacion, aselite_path));
					}
					else
					{
						Log.AddTimed(String.Format(Resources.Instalando, aselite_path));
					}

					if (!Actualizar(aselite_path))
					{
						Log.AddTimed(Resources.Abortar);
						resultado_ok = false;
					}
				}

				// resultado_ok stays true when no install was needed, so the path is also recorded
				// when the installed version already matched.
				if (resultado_ok)
				{
					ReportProgress(98, Resources.Recuperysobrescritura);
					//Guardamos la ruta del aselite de destino en el registro de Windows para futuras instalaciones.
					RecordarPath();
				}
			}
			// This is reached whether or not Seteos succeeded.
			ReportProgress(100, Resources.FinInstalador);

			//Cerramos el log
			CloseLog();

			ConcurrencyManager.LiberarBloqueoConcurrencia();
		}

		//Restablecemos el directorio de trabajo.
		Directory.SetCurrentDirectory(current_directory);
	}

	/// <summary>
	/// Lee los parámetros de inicialización e inicializa el log de depuración de la 
	/// aplicación.
	/// </summary>
	/// <param name="args">Parámetros de entrada</param>
	/// <returns>Devuelve false si ocurre un error al cargar los seteos, es decir, algún dato necesario no ha sido inicializado.</returns>
	private static bool Seteos(string[] args)
	{
		bool result = true;

		//Inicializamos la ventana de progreso
		ReportProgress(1, Resources.CargandoSeteos);

		// Arguments are compared case-insensitively with the resource values. Unknown arguments
		// are ignored, and a repeated argument has the same effect as a single one.
		foreach (String parametro in args)
		{
			if (parametro.Equals(Resources.m_up, StringComparison.OrdinalIgnoreCase))
			{
				m_last_update = true;
			}
			else if (parametro.Equals(Resources.m_nsl, StringComparison.OrdinalIgnoreCase))
			{
				// This only stops the log being written to disk; entries are still collected in
				// memory.
				m_save_log = false;
			}
		}

		//Inicializacion del log
		Log.Initialize();

		//Información de inicializacion
		Log.Add(new String('=', 80));
		Log.AddTimed(Resources.LogStart);
		Log.Add(String.Format(Resources.Host, Environment.MachineName));
		Log.Add(String.Format(Resources.Domain, Environment.UserDomainName));
		Log.Add(String.Format(Resources.User, Environment.UserName));
		Log.Add(String.Format(Resources.OsVersion, Environment.OSVersion.VersionString));

		// m_path_app must be set before the drive check and before both relative settings are
		// combined with it.
		m_path_app = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		Log.Add(String.Format(Resources.PathOrigen, m_path_app));

		// Only drive-letter paths pass. A UNC path such as \\host\share has '\' at index 1 and
		// aborts the load.
		if (m_path_app[1] != ':')
		{
			//La ruta está mal formada -> la ruta debe comenzar siempre por una letra de unidad
			Log.Add(Resources.LugarUnidad);
			return false;
		}


		//Obtenemos la versión del ejecutable en ejecución
		Version app_version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;

		// The invariant culture keeps the number format independent of the machine.
		String s = String.Format(System.Globalization.CultureInfo.InvariantCulture,
									Resources.Estructurautofect,
									app_version.Major,
									app_version.Minor,
									app_version.Build,
									app_version.Revision);

		Log.Add(String.Format(Resources.Versionautofect, s));

		//Path de donde obtener la version de aselite que gestionamos
		m_path_install = AseLiteInstal.Properties.Settings.Default.InstallDefaultPath;
		if (string.IsNullOrEmpty(m_path_install))
		{
			//La ruta por defecto de instalacion es un dato obligatorio: no se ha configurado en el .exe.config -> abortamos todo.
			Log.Add(Resources.RutaDatosOrigen);
			return false;
		}

		//El path es relativo, lo anteponemos la ruta en la que se encuentra la aplicación
		m_path_install = Path.Combine(m_path_app, m_path_install);
		m_path_install = Setup.CompactarPath(m_path_install);
		
		Log.Add(String.Format(Resources.RutaDatosOrigenCompleta, m_path_install));
		m_nombre_zip = AseLiteInstal.Properties.Settings.Default.InstallZipFileName;
		if (string.IsNullOrEmpty(m_nombre_zip))
		{
			//El nombre del zip es un dato obligatorio: no se ha configurado en el .exe.config -> abortamos todo.
			Log.Add(Resources.NomZipDesc);
			return false;
		}
		//Componemos la ruta completa al zip
		string aselite_zip = Path.Combine(m_path_install, m_nombre_zip);

		Log.Add(String.Format(Resources.RutaDatosOrigenZip, aselite_zip));
		if (!File.Exists(aselite_zip))
		{
			//El zip debe existir: lleva los ficheros de instalacion -> abortamos todo.
			Log.Add(String.Format(Resources.NoExisteRuta, aselite_zip));
			return false;
		}

		//Obtenemos y almacenamos las propiedades del zip para realizar luego las comparaciones
		m_version_aselite = Setup.ObtenerVersionZip(aselite_zip);

		// A null version means the zip properties could not be read. Later comparisons need this
		// value, so loading stops here.
		if (m_version_aselite==null)
		{
			//Problema para obtener las propiedades del .zip
			Log.AddTimed(String.Format(Resources.AbortamosCompr, aselite_zip));
			return false;
		}

		Log.Add(String.Format(Resources.VersionInstalar, m_version_aselite.ToString()));

		//Path de instalacion por defecto: recogemos el de app.config
		m_path_aselite = AseLiteInstal.Properties.Settings.Default.AppDefaultPath;
		if (string.IsNullOrEmpty(m_path_aselite))
		{
			//Configuración de instalacion no encontrada
			Log.Add(Resources.NoRutaConfigApp);
			return false;
		}

		m_path_aselite = Path.Combine(m_path_app, m_path_aselite);
		m_path_aselite = Setup.CompactarPath(m_path_aselite);

		Log.Add(String.Format(Resources.RutaActyDesapp, m_path_aselite));

		Log.AddTimed(Resources.FinCargaSeteos);

		// result is never changed; every failure returns false directly.
		return result;
	}

	/// <summary>
	/// Finalizamos la ejecución del programa y el log de depuración.
	/// </summary>
	private static void CloseLog()
	{
		//Cerramos el log
		Log.AddTimed(Resources.FinLog);

		Log.Add(new String('=', 80));

		// The closing lines are added in any case; only the write to disk depends on the argument.
		if (m_save_log)
		{
			//Guardamos el log en disco
		    Log.Save(Assembly.GetExecutingAssembly().GetName().Name + Resources.nom_log, false);
		}
	}

	/// <summary>
	/// Realiza la actualización, controlando los errores de proceso. Primero inicia la instalación con una copia de seguridad
	/// de toda la carpeta de AseLite instalada y una vez realizada se extrae el contenido del zip a la carpeta de AseLite destino.
	/// </summary>
	/// <returns>Devuelve false si ocurre algún problema con la instalación (si el fichero zip no es consistente o no ha podido
	///  leerse, etc)</returns>
	private static bool Actualizar(string path_dest)
	{
		bool resultado = true;

		ReportProgress(10, Resources.CopiaDeSeguridad);

		// The backup must exist before extraction so that Restore can roll back. If the backup
		// fails, nothing is extracted and no statistics are written.
		if (Setup.Backup(m_path_install, m_nombre_zip, path_dest))
		{
			//Hacemos el backup de todos los ficheros del aselite anterior para poder restaurarlo en caso de error.

			ReportProgress(40, Resources.CopiaDeSegApp);

			if (Setup.ExtraerFicheros(m_path_install, m_nombre_zip, path_dest))
			{
				//Extraemos los ficheros del fichero zip de nuestro aselite

				ReportProgress(70, Resources.ZipExtraido);
				// The backup is deleted as soon as extraction succeeds. The ini patching and
				// configuration steps that follow cannot be rolled back.
				Setup.EliminarBackup();
				ReportProgress(80, null);

				// The result of Parchear is not checked; if no earlier ini is found, the outcome
				// is only logged.
				ReportProgress(85, Resources.parchearini);
				//Parcheamos el ini para modificar la url de nuestro license server
				Parchear(path_dest);

				//Obtenemos los datos del License Server a partir del .ini actualizado
				LicenseServerInfo linfo = new LicenseServerInfo();
				// A failed read is only logged, and linfo is still stored in the statistics.
				if (!linfo.LeerIni(path_dest))
				{
					Log.AddTimed(Resources.errorLeerIni);
				}

				// ActualizarCfg runs after Parchear, so it works on the ini copied from an earlier
				// installation when there was one.
				ReportProgress(90, null);
				//Actualizamos el ini con los valores por defecto para evitar problemas por no tener actualizado el número de versión.
				Setup.ActualizarCfg(path_dest);

				ReportProgress(95, Resources.metricasIns);
				//Grabamos la información de instalación
				Estadistica stat = new Estadistica();
				stat.Operacion = Estadistica.Operaciones.Instalacion;
				stat.AseLitePath = path_dest;
				stat.AseLiteVersion = m_version_aselite;
				stat.Resultado = true;
				stat.DescripcionError = string.Empty;
				stat.LicenseInfo = linfo;
				stat.Grabar(m_path_app);

				Log.AddTimed(Resources.FinInst);
			}
			else
			{
				//Error al extraer los ficheros del zip
				Log.AddTimed(Resources.ErrorExtraer);

				// If Restore fails, the backup is kept.
				ReportProgress(60, Resources.RestaurandoVersion);
				//Recuperamos la versión original
				if (Setup.Restore(path_dest))
				{
					//Eliminamos el fichero ZIP de backup que nos sobra para no ocupar espacio innecesario
					ReportProgress(70, Resources.ZipExtraido);
					Setup.EliminarBackup();
				}
				ReportProgress(80, null);

				ReportProgress(95, Resources.metricasNOInst);
				//Grabamos el error en las estadísticas
				Estadistica stat = new Estadistica();
				stat.Operacion = Estadistica.Operaciones.Actualizacion;
				stat.AseLitePath = path_dest;
				stat.AseLiteVersion = m_version_aselite;
				stat.Resultado = false;
				stat.DescripcionError = Resources.ErrorExtraer + m_nombre_zip;
				stat.Grabar(m_path_app);

				// The update counts as failed even when the earlier version was restored
				// successfully.
				resultado = false;
			}
		}
		else
		{
			//Error al realizar la copia de seguridad de la versión que hay instalada
			resultado = false;
		}

		return resultado;
	}

	/// <summary>
	/// Guardamos la ruta en la que se ha realizado la instalación en el registro de Windows, en lugar de usar un fichero de texto con
	/// la ruta para guardar este dato.
	/// </summary>
	private static void RecordarPath()
	{
		Log.AddTimed(Resources.RegPathApp);

		//Si no hemos instalado con anterioridad, porque no existe ruta alguna en la que se
		//ha actualizado AseLite, dejamos constancia del primer path de instalacion.
		//Si existe un path anterior, se mantiene ignorando el que se acaba de instalar.
		bool resultado = true;
		// An existing registry path is never overwritten; the first recorded install path is kept.
		string path = WindowsRegistry.GetApplicationPath(null);
		if (string.IsNullOrEmpty(path))
		{
			path = Setup.GetApplicationPath();
			// A path is written only if its directory exists.
			if (Directory.Exists(path))
			{
				Log.AddTimed(String.Format(Resources.SubirAl, path));
				resultado = WindowsRegistry.WriteApplicationPath(path);
				if (resultado)
				{
					Log.AddTimed(Resources.RutaEstablecida);
				}
				else
				{
					Log.AddTimed(Resources.ErrorRutaEstablecer);
					Exception ex = WindowsRegistry.GetLastException();
					// The registry helper may have no exception to report.
					if (ex != null)
					{
						Log.AddException(ex);
					}
				}
			}
			else
			{
				Log.AddTimed(Resources.NoGrabarRutaEstablecida);
			}
		}
	}

	/// <summary>
	/// Recuperación de datos 'de parche' para que AseLite de instalación utilice la url de nuestro licenseserver en local.
	/// Si el fichero ini ya existe en la instalación no se hace nada. En caso contrario se buscan en el registro las
	/// instalaciones de versiones anteriores y, cuando se da con una, se copia su fichero ini a la instalación actual,
	/// recuperando así la conexión al licenseserver y las preferencias del usuario.
	/// </summary>
	/// <param name="path_dest">Ruta a los ficheros de aselite</param>
	/// <returns>True si todo ha ido bien</returns>
	private static bool Parchear(string path_dest)
	{
		bool resultado;
		int version;

		string fichini_path = Path.Combine(path_dest, Resources.NombFichIni);
		Log.AddTimed(String.Format(Resources.RecuperarLicServer, fichini_path));
		// An ini already present in the new installation is kept, and no earlier profile is
		// searched.
		if (File.Exists(fichini_path))
		{
			Log.AddTimed(Resources.NoEsNecesarioParchear);
			return true;
		}

		resultado = false;

		//Probamos con las versiones anteriores a ésta
		String[] versiones_anteriores = {Resources.perf1, 
		                                    Resources.perf2, 
		                                    Resources.perf3,
											Resources.perf4,
											Resources.perf5,
											Resources.perf6,
											Resources.perfOld,};

		foreach (String version_anterior in versiones_anteriores)
		{
			Log.AddTimed(String.Format(Resources.PerfilAnterior, version_anterior));
			// Entries ending in Resources.OO are templates. The final character is dropped and
			// numbers from 2040 down to 2011 are tried, newest first, giving 30 attempts per
			// template. The same number is also passed on to select the ini file name.
			if (version_anterior.EndsWith(Resources.OO))
			{
				for (version = 2040; version>2010; version--)
				{
					String str = version_anterior.Substring(0, version_anterior.Length-1);
					resultado = ComprobarPerfilAnterior(String.Format(Resources.PerfilGenerico, str, version), fichini_path, version);
					if (resultado) break;
				}
			}
			else
			{
				resultado = ComprobarPerfilAnterior(version_anterior, fichini_path, 0);
			}
			// The array order is the search priority, and the first successful copy ends the
			// search.
			if (resultado) break;
		}

		if (!resultado)
		{
			Log.AddTimed(Resources.ParchearDefecto);
		}

		return resultado;
	}

	/// <summary>
	/// Comprobamos si tenemos una instalacion anterior en el registro y recuperamos la versión del ini para recuperar
	/// su información.
	/// </summary>
	/// <param name="name_key_version">Clave del registro de la versión anterior</param>
	/// <param name="fichini_path">Ruta del fichero ini de destino</param>
	/// <param name="version">Número de versión del ini anterior, o 0 si no lleva número</param>
	/// <returns>True si se ha copiado el fichero ini anterior</returns>
	private static bool ComprobarPerfilAnterior(String name_key_version, String fichini_path, int version)
	{
		bool resultado = false;
		
		String appname_path = WindowsRegistry.GetApplicationPath(name_key_version);
		if (!string.IsNullOrEmpty(appname_path))
		{
			//Tenemos datos de una instalación anterior de AseLite
			//Recuperamos el fichero ini de la versión inmediatamente anterior
			String aselite_path = null;
			// A version of 0 means the plain ini name; any other value is formatted into
			// NombFichIni2.
			if (version==0)
			{
				aselite_path = Path.Combine(appname_path, Resources.NombFichIni);
			}
			else
			{
				aselite_path = Path.Combine(appname_path, String.Format(Resources.NombFichIni2, version));
			}
			Log.AddTimed(String.Format(Resources.ApSqlitec, aselite_path));
			//Copiamos el fichero ini de la versión anterior al nuevo
			if (File.Exists(aselite_path))
			{
				try
				{
					// File.Copy without overwrite throws if the target exists. Parchear only gets
					// here while the ini is absent, and it stops after the first copy.
					File.Copy(aselite_path, fichini_path);
					Log.AddTimed(String.Format(Resources.copiadeficher, aselite_path));
					resultado = true;
				}
				catch (Exception)
				{
					// Any copy error is treated as "not found", so the search goes on with the
					// next candidate.
					Log.AddTimed(String.Format(Resources.noPudoCopiar, aselite_path));
				}
			}
		}

		return resultado;
	}

	/// <summary>
	/// Muestra el diálogo de progreso de la instalación.
	/// </summary>
	/// <param name="value">Porcentaje de instalación ya realizado</param>
	/// <param name="msg">Mensaje</param>
	public static void ReportProgress(int value, string msg)
	{
		// m_main must already be assigned; Run sets it before the first call. Run executes on the
		// UI thread inside the Activated handler, so Invoke calls SetProgressBar directly.
		m_main.Invoke(m_main.progressCallback, value, msg);
		// Together with the sleep in SetProgressBar, each report pauses about 400 ms.
		System.Threading.Thread.Sleep(200);
	}
}
