/*
 * Reads and writes application settings under HKEY_LOCAL_MACHINE and reads machine-wide shell
 * folder paths. Every public call clears a shared last-exception slot, catches any error into it,
 * and returns an empty string or false instead of throwing. Callers therefore check
 * GetLastException when an empty result needs explaining. GetApplicationPath and
 * WriteApplicationPath both use the REGID_A3X key and the REGVAL_WORKPATH value, which is how
 * Setup finds the installed application.
 */
using System;

using Microsoft.Win32;


namespace AseLiteInstalUtils
{
    /// <summary>
    /// Rutinas para la gestión de accesos al Windows Registry
    /// </summary>
    public static class WindowsRegistry
    {
        #region campos privados
        /// <summary>
        /// Volatile but not per-thread, so concurrent calls overwrite each other's exception.
        /// </summary>
        private static volatile Exception _ex;
        #endregion
        #region información de la aplicación (path directorio base de la aplicación actual)

        /// <summary>
        /// Devuelve la ruta de trabajo de la Aplicación registrada en el registro de Windows para el
        /// ID de aplicación indicado (si se indica un nulo se utiliza el ID por defecto)
        /// </summary>
        /// <param name="idAplicacion">ID de aplicación, nulo para usar el ID por defecto</param>
        /// <returns>Ruta de instalación, string vacío en caso de error</returns>
        public static string GetApplicationPath(string idAplicacion = null)
        {
            // el directorio que indica Windows Registry es el de trabajo, no el que tiene en el INI (también de trabajo)
            if (string.IsNullOrEmpty(idAplicacion))
            {
                // A null or empty id falls back to Setup.REGID_A3X, which is what
                // Setup.GetPathInstalacion relies on by passing null.
                idAplicacion = Setup.REGID_A3X;
            }
            // An empty result means a missing key, a missing value or an error. Only
            // GetLastException tells them apart.
            return GetInformacionRegistro(idAplicacion, Setup.REGVAL_WORKPATH);
        } // GetApplicationPath

        /// <summary>
        /// Obtiene la ruta de instalación de los componentes de A3CRM
        /// </summary>
        /// <returns>Ruta de instalación, string vacío en caso de error</returns>
        public static string GetComponentesA3Path()
        {
            // Same lookup with a different key and value name.
            return GetInformacionRegistro(Setup.REGID_A3, Setup.REGVAL_TOOLPATH);
        }

        /// <summary>
        /// Obtiene información de configuración de A3 almacenada en el Registro de Windows
        /// </summary>
        /// <param name="appId">Identificador en el registro de Windows</param>
        /// <param name="valueName">Identificador del valor almacenado en el registro dentro de la aplicación indicada</param>
        /// <returns>string con la información recuperada, si el valor almacenado es nulo o vacío devuelve "" en caso de error o información no encontrada</returns>
        private static string GetInformacionRegistro(string appId, string valueName)
        {
            string result = string.Empty;
            RegistryKey rk = null;
            ClearLastException();
            try
            {
                // comprobar en LOCAL_MACHINE, primero en la rama principal y después en la rama de 64 bits
                rk = Registry.LocalMachine.OpenSubKey(Setup.REGPATH_SOFTWARE + appId, false);
                // The id is appended directly to each base path, so both base paths must end with
                // a separator. The second path is tried only when the first key is absent, not
                // when the key exists but lacks the value.
                if (rk == null)
                {
                    rk = Registry.LocalMachine.OpenSubKey(Setup.REGPATH_SOFTWARE_W64 + appId, false);
                }

                if (rk != null)
                {
                    object o = rk.GetValue(valueName);
                    if (o != null)
                    {
                        // The cast expects a string value; any other registry type throws
                        // InvalidCastException into the catch, leaving the empty result.
                        // Surrounding blanks are trimmed.
                        result = ((string)o).Trim();
                    }
                    rk.Close();
                    // Setting rk to null after closing keeps finally from closing it again.
                    // finally still closes the key if an exception occurs between opening and
                    // closing.
                    rk = null;
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                }
            }
            return result;
        } // GetInformacionRegistro

        /// <summary>
        /// Graba en el registro el directorio indicado como directorio de trabajo de la Aplicación
        /// </summary>
        /// <param name="appPath">Ruta de trabajo de la aplicación</param>
        /// <returns>true si todo ha ido bien, false si se ha producido un error</returns>
        public static bool WriteApplicationPath(string appPath)
        {
            bool ok = true;
            RegistryKey rk = null;
            ClearLastException();
            try
            {
                // abrir en LOCAL_MACHINE la rama principal y, si no existe, la rama de 64 bits
                rk = Registry.LocalMachine.OpenSubKey(StringResolver.ResolveString(692679654), true);
                // Both keys are opened for writing, which needs write access to HKLM. Without that
                // access OpenSubKey throws and the method returns false.
                if (rk == null)
                {
                    rk = Registry.LocalMachine.OpenSubKey(StringResolver.ResolveString(692679616), true);
                }
                if (rk != null)
                {
                    // CreateSubKey opens the key or creates it if missing, and the using block
                    // closes it after the value is set.
                    using (RegistryKey sk = rk.CreateSubKey(Setup.REGID_A3X))
                    {
                        sk.SetValue(Setup.REGVAL_WORKPATH, appPath);
                    }
                    rk.Close();
                    rk = null;
                }
                else
                {
                    // Thrown only to reach the shared catch, so a missing parent key is reported
                    // like any other failure.
                    throw new Exception("No se ha podido abrir el Registro de Windows.");
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
                ok = false;
            }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                }
            }

            return ok;
        } // WriteApplicationPath

        #endregion

        #region información del sistema

        /// <summary>
        /// Obtiene de Windows Registry la ruta del escritorio público
        /// </summary>
        /// <returns>Ruta del escritorio público. Cadena vacía en caso de error.</returns>
        public static string GetCommonDesktopFolder()
        {
            // Reads the "Common Desktop" value under Setup.REGPATH_SHELLFOLDERS.
            return GetRegistroShellFolders("Common Desktop");
        }


        /// <summary>
        /// Obtiene de Windows Registry la ruta de la carpeta de programas común
        /// </summary>
        /// <returns>Ruta de la carpeta de programas común. Cadena vacía en caso de error.</returns>
        public static string GetCommonProgramsFolder()
        {
            return GetRegistroShellFolders("Common Programs");
        }

        /// <summary>
        /// Obtiene algunos valores del registro, clave Shell Folders
        /// </summary>
        /// <param name="valueName">Nombre del valor a obtener</param>
        /// <returns>El valor buscado. Cadena vacía en caso de error</returns>
        private static string GetRegistroShellFolders(string valueName)
        {
            // buscar directamente en LOCAL_MACHINE
            string result = string.Empty;
            RegistryKey rk = null;
            ClearLastException();
            try
            {
                // Only this one path is checked; there is no second branch as in
                // GetInformacionRegistro.
                rk = Registry.LocalMachine.OpenSubKey(Setup.REGPATH_SHELLFOLDERS, false);

                if (rk != null)
                {
                    object o = rk.GetValue(valueName);
                    if (o != null)
                    {
                        // Same string cast and trim as GetInformacionRegistro, with the same empty
                        // result for a non-string value.
                        result = ((string)o).Trim();
                    }
                    rk.Close();
                    rk = null;
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                }
            }
            return result;
        } // GetRegistroShellFolders
        #endregion
        /// <summary>
        /// Inicializa la última excepción
        /// </summary>
        private static void ClearLastException()
        {
            _ex = null;
        } // ClearLastException

        /// <summary>
        /// Obtiene la última excepción
        /// </summary>
        /// <returns>Si se ha producido un error devuelve la excepción, si no nulo</returns>
        public static Exception GetLastException()
        {
            // Meaningful only right after the call in question, because every public method except
            // this one clears it first.
            return _ex;
        } // GetLastException
    }
}
