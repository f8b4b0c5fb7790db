/*
 * Updates an installed application in place from a ZIP package. It finds the application folder,
 * validates it, picks the newest package, backs up the files the package will overwrite, extracts
 * the package, fixes the CFG identifier, and finally archives or deletes the ZIP. Every step
 * writes to Log and reports success as a bool. The class is static and keeps state between calls.
 * The first Test call fixes the application folder, TestActualización stores the installed
 * version, FicherosActualizacion caches its choice, and Backup records the files Restore later
 * copies back. Call order therefore matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;


namespace AseLiteInstalUtils
{
    /// <summary>
    /// Rutinas para la preparación del Setup de A3Ase (desktop .NET)
    /// </summary>
    public static partial class Setup
    {
        // id constantes de productos que emplean este sistema de instalación y actualización
        public const string idCfgA3Asesor = "A3ASE";
        /// <summary>
        /// The fifth line of the application's CFG file holds one of these two identifiers.
        /// ActualizarCfg rewrites the first into the second, and TestActualización accepts only the
        /// second.
        /// </summary>
        public const string idCfgA3AsesorLite = "A3ASL";

        #region campos privados
        /// <summary>
        /// Set once by GetPathInstalacion and reused afterwards. Once set, it always ends with a
        /// directory separator.
        /// </summary>
        private static string _applicationPath = string.Empty;
        /// <summary>
        /// Installed version, read by TestActualización. FicherosActualizacion only picks packages
        /// newer than this.
        /// </summary>
        private static Version _versionActual = null;

        /// <summary>
        /// Files that must all exist in the application folder before TestActualización accepts it
        /// as an installed copy.
        /// </summary>
        private static readonly string[] _ficherosVerificacion = new[] { StringResolver.ResolveString(692682259), Setup.FICHERO_ASELITE_EXE, StringResolver.ResolveString(692682231), StringResolver.ResolveString(692682217), Setup.FICHERO_ASELITE_CFG, Setup.FICHERO_ASELITE_VERSION };
        /// <summary>
        /// Cache for FicherosActualizacion. Once it is non-null, it is returned unchanged whatever
        /// arguments later calls pass.
        /// </summary>
        private static SortedDictionary<Version, string> _listaFicherosUpdate = null;
        /// <summary>
        /// Relative names of the files copied by Backup. Each Backup call replaces the list and
        /// Restore reads it. It is null until Backup runs.
        /// </summary>
        private static List<string> _backupList = null;
        #endregion

        /// <summary>
        /// Comprueba el fichero .ZIP del directorio de instalación para la actualización del programa
        /// y graba una entrada en el log
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// Se verifica la presencia del fichero en el directorio de instalaciones y los ficheros
        /// del programa instalado.
        /// </remarks>
        public static bool TestInstalacion(string pathInstalacion, string zipFileName, string appDefaultPath)
        {
            bool ok = false;

            // obtener el path de la instalación (o generar el adecuado)
            GetPathInstalacion(pathInstalacion, appDefaultPath);

            string rutaZip;
            string strAux;

            // verificar existencia del fichero zip en el directorio de instalaciones
            rutaZip = FileNameToPath(pathInstalacion, zipFileName);
            // The ZIP must sit directly in pathInstalacion under exactly zipFileName.
            ok = File.Exists(rutaZip);

            if (ok)
            {
                // verificar que el directorio de instalación está identificado en el registro y tenga los ficheros de la aplicación
                strAux = GetApplicationPath();
                if (Directory.Exists(strAux))
                {
                    ok = false;
                    // verificar ficheros del programa
                    foreach (string fInf in _ficherosVerificacion)
                    {
                        if (!File.Exists(Path.Combine(strAux, fInf)))
                        {
                            ok = true;
                            break;
                        }
                    }
                    if (!ok)
                    {
                        Log.AddTimed("El programa instalado no es válido para actualizar");
                    }
                }
                else
                {
                    Log.AddTimed(string.Format("No existe el directorio de instalación {0} indicado en el registro", strAux));
                    // A missing application folder is logged but leaves the result true.
                    ok = true;
                }
            }
            else
            {
                Log.AddTimed(string.Format("No existe el fichero {0}", rutaZip));
            }
            return ok;
        } // TestInstalacion

        /// <summary>
        /// Comprueba de forma exhaustiva que se puedan actualizar los ficheros del directorio de aplicación
        /// y graba una entrada en el log
        /// </summary>
        /// <returns></returns>
        public static bool TestActualización(string pathActualizacion, string zipFileName, string appDefaultPath)
        {
            // Each check below runs only while ok is still true, so the log records the first
            // reason the update is refused.
            bool ok = true;

            // obtener el path de la instalación (o generar el adecuado)
            GetPathInstalacion(pathActualizacion, appDefaultPath);

            string strAux = GetApplicationPath();

            // verificar que el directorio de instalación está identificado en el registro y tenga los ficheros de la aplicación
            if (Directory.Exists(strAux))
            {
                // verificar existencia de ficheros de la aplicación
                foreach (string fInf in _ficherosVerificacion)
                {
                    // GetApplicationPath returns the same folder as strAux.
                    string rutaFile = Path.Combine(GetApplicationPath(), fInf);
                    if (!File.Exists(rutaFile))
                    {
                        Log.AddTimed(string.Format("No existe el fichero {0} en el directorio de instalación. No se puede actualizar.", rutaFile));
                        ok = false;
                        // Stops at the first missing file, so the rest are not checked.
                        break;
                    }
                }
            }
            else
            {
                Log.AddTimed(string.Format("No existe el directorio de instalación detectado {0}. No se puede actualizar.", strAux));
                ok = false;
            }

            // verificar el ID que aparece en el CFG
            if (ok && !idCfgA3AsesorLite.Equals(ObtenerIdAplicacionCfg(strAux)))
            {
                // ObtenerIdAplicacionCfg returns null when the CFG cannot be read, and null also
                // fails this comparison.
                Log.AddTimed("La aplicación existente no es actualizable. No se puede actualizar.");
                ok = false;
            }

            // verificar que pueda grabar el registro con la versión actual
            if (ok)
            {
                // Kept in shared state because FicherosActualizacion compares package versions
                // against it. A null version stops the update here.
                _versionActual = ObtenerVersionAplicacion(strAux);
                if (_versionActual == null)
                {
                    ok = false;
                }
            }

            // verificar que existe actualmente el fichero ZIP
            if (ok)
            {
                // Used only in the log messages. The search below treats zipFileName as a file
                // pattern inside pathActualizacion.
                string sFileZIP = FileNameToPath(pathActualizacion, zipFileName);
                // obtener lista de ficheros ZIP pendientes de instalar
                SortedDictionary<Version, string> lista = FicherosActualizacion(pathActualizacion, zipFileName);
                // The list holds at most one entry. It is empty when no package is newer than the
                // installed version, and that case is logged the same way as a missing file.
                if (lista == null || lista.Count == 0)
                {
                    Log.AddTimed(string.Format("No existe el fichero {0}. No se puede actualizar", sFileZIP));
                    ok = false;
                }
                else
                {
                    Log.AddTimed(string.Format("Hay {0} actualizaciones válidas en el fichero {1}", lista.Count, sFileZIP));
                    ok = true;
                }
            }

            return ok;
        } // TestActualización


        /// <summary>
        /// Obtiene cuál es el fichero ZIP a descargar para la actualización del aplicativo
        /// </summary>
        /// <param name="updateZipFileName">Fichero ZIP utilizado para la actualización</param>
        /// <returns></returns>
        public static SortedDictionary<Version, string> FicherosActualizacion(string pathActualizacion, string updateZipFileName)
        {
            // si la lista no está inicializada, se comprueba
            if (_listaFicherosUpdate != null)
            {
                // A cached result from an earlier call is returned even if this call passes a
                // different folder or pattern.
                return _listaFicherosUpdate;
            }

            try
            {
                // obtener lista de ficheros ZIP existentes en el directorio
                string[] ficherosZIP = Directory.GetFiles(pathActualizacion, updateZipFileName, SearchOption.TopDirectoryOnly);
                // Directory.GetFiles returns an empty array when nothing matches. That case
                // returns null without caching, so a later call searches again.
                if (ficherosZIP == null || ficherosZIP.Length == 0)
                {
                    return null;
                }
                else
                {
                    // Keeps only the single highest version. For example, installed 2.0 with
                    // packages 1.9, 2.1 and 2.3 gives one entry keyed 2.3, holding that file's
                    // name without its folder.
                    _listaFicherosUpdate = new SortedDictionary<Version, string>();

                    // examinar lista de ficheros para quedarnos únicamente con los que tengan versión mayor a la que aparece en la aplicación
                    Version v = _versionActual;
                    string f = null;
                    Version buscaMayor;
                    foreach (string fichero in ficherosZIP)
                    {
                        // Each matching ZIP is opened to read its version file, which costs one
                        // extraction into the temp folder per package.
                        buscaMayor = ObtenerVersionZip(fichero);
                        if (buscaMayor != null)
                        {
                            if (buscaMayor.CompareTo(v) > 0)
                            {
                                f = Path.GetFileName(fichero);
                                v = buscaMayor;
                            }
                        }
                        else
                        {
                            // A package whose version cannot be read is logged and skipped; the
                            // scan continues.
                            Log.AddTimed(string.Format("No se ha podido obtener la versión del fichero {0}", fichero));
                        }
                    }
                    if (f != null)
                    {
                        // When no package is newer, the dictionary stays empty but is still cached
                        // and returned.
                        _listaFicherosUpdate.Add(v, f);
                    }
                    return _listaFicherosUpdate;
                }
            }
            catch (Exception ex)
            {
                string rutaZip = FileNameToPath(pathActualizacion, updateZipFileName);
                Log.AddTimed(string.Format("Se ha producido un error al obtener la lista de ficheros ZIP en {0}", rutaZip));
                Log.AddException(ex);
            }

            // After an exception the cache is reset, so the next call searches again.
            _listaFicherosUpdate = null;
            return null;
        } // FicherosActualizacion

        /// <summary>
        /// Obtiene la versión contenida en un fichero ZIP
        /// </summary>
        /// <param name="ficheroZIP">Path completo del ZIP de actualización</param>
        /// <returns></returns>
        public static Version ObtenerVersionZip(string ficheroZIP)
        {
            // Stays null when the version file cannot be extracted or parsed.
            Version result = null;

            // obtener el directorio temporal
            string tempFolder = Path.GetTempPath();

            // extraer del zip la versión
            if (ZipArchiveReader.ExtractArchive(ficheroZIP, tempFolder, null, Setup.FICHERO_ASELITE_VERSION))
            {
                // The version file is expected at the top of the temp folder under its own name.
                string file = Path.Combine(tempFolder, Setup.FICHERO_ASELITE_VERSION);
                // leemos el txt
                result = ObtenerVersionFichero(file);

                // eliminamos el fichero version.txt temporal
                try
                {
                    // Deletion errors are ignored because the version has already been read.
                    File.Delete(file);
                }
                catch (Exception)
                {
                }

                // acabamos el proceso
            }

            return result;
        } // ObtenerVersionZIP

        /// <summary>
        /// Operación de realizar un backup de los ficheros a actualizar que existan
        /// en el directorio de aplicación
        /// </summary>
        public static bool Backup(string pathInstalacion, string zipFileName, string pathAplicacion)
        {
            // Reset first, so a Backup that returns early leaves Restore with nothing to copy
            // back.
            _backupList = new List<string>();
            // si el directorio de la aplicación no existe entonces no hay nada que hacer
            if (!Directory.Exists(pathAplicacion))
            {
                Log.AddTimed("No existe directorio de aplicación.");
                // With no application folder there is nothing to overwrite, so this counts as
                // success.
                return true;
            }

            bool ok;
            string sZIP = FileNameToPath(pathInstalacion, zipFileName);
            // This checks the exact file name, unlike FicherosActualizacion, which uses
            // zipFileName as a search pattern.
            if (!File.Exists(sZIP))
            {
                // si no existe el fichero ZIP a descargar es porque ha habido un error
                Log.AddTimed(string.Format("No existe el fichero de actualización {0}", sZIP));
                return false;
            }

            ok = true;

            // extraer la lista de ficheros incluidos en el ZIP
            List<string> entryList;
            entryList = ZipArchiveReader.ListEntryNames(sZIP);
            // The reader reports failures through GetLastError rather than by throwing, so it is
            // checked right after the call.
            if (ZipArchiveReader.GetLastError() != null)
            {
                Log.AddTimed(string.Format("No se ha podido obtener la lista de ficheros del ZIP {0}.", sZIP));
                Log.AddException(ZipArchiveReader.GetLastError());
                ok = false;
            }
            if (ok)
            {
                // An empty entry list is also a failure.
                if (entryList == null || entryList.Count == 0)
                {
                    Log.AddTimed(string.Format("No se ha podido obtener la lista de ficheros del ZIP {0}.", sZIP));
                    ok = false;
                }
            }

            // examinar los ficheros y hacer backup de los que existan actualmente
            if (ok)
            {
                foreach (string entryName in entryList)
                {
                    // Only entries that already exist in the application folder need a copy; files
                    // new in the package have nothing to save. Entry names are relative and may
                    // include subfolders.
                    if (File.Exists(Path.Combine(pathAplicacion, entryName)))
                    {
                        _backupList.Add(entryName);
                    }
                }

                if (_backupList.Count > 0)
                {
                    Log.AddTimed(string.Format("Se realizará un backup de {0} ficheros en el directorio temporal", _backupList.Count));

                    // Backup, Restore and EliminarBackup all use this same fixed folder.
                    string backupPath = GetBackupFolder();
                    Log.AddTimed(string.Format("Directorio de backup: {0}", backupPath));

                    // borrarlo y volver a crearlo de nuevo
                    try
                    {
                        if (Directory.Exists(backupPath))
                        {
                            // Emptied first so files left from an earlier run can never be
                            // restored.
                            Directory.Delete(backupPath, true);
                        }
                        Directory.CreateDirectory(backupPath);
                    }
                    catch (Exception ex)
                    {
                        Log.AddTimed("No se ha podido crear directorio de backup");
                        Log.AddException(ex);
                        ok = false;
                    }

                    if (ok)
                    {
                        foreach (string fileName in _backupList)
                        {
                            string rutaSrc = Path.Combine(pathAplicacion, fileName);
                            string rutaDest = Path.Combine(backupPath, fileName);
                            try
                            {
                                // crear subdirectorio si no existe
                                string d = Path.GetDirectoryName(rutaDest);
                                // Recreates the entry's subfolder inside the backup folder, so
                                // Restore can find the file under the same relative name.
                                if (!Directory.Exists(d))
                                {
                                    Directory.CreateDirectory(d);
                                }
                                File.Copy(rutaSrc, rutaDest, true);
                            }
                            catch (Exception ex)
                            {
                                Log.AddTimed(string.Format("No se ha podido hacer backup del fichero {0}", fileName));
                                Log.AddException(ex);
                                ok = false;
                            }
                            if (!ok)
                            {
                                // The first failed copy ends the loop: later files are not backed
                                // up and the result is false.
                                break;
                            }
                        }
                    }
                }
                else
                {
                    Log.AddTimed("No se requiere backup de los ficheros de la aplicación");
                }
            }

            return ok;
        } // Backup


        /// <summary>
        /// Restaura desde el backup los ficheros actualizados por la operación actual
        /// </summary>
        /// <returns></returns>
        public static bool Restore(string pathAplicacion)
        {
            bool ok = true;
            // Backup must have run earlier in this process, because _backupList is null before
            // that. Only files recorded by Backup are copied back; files the package added are
            // left in place.
            if (_backupList.Count > 0)
            {
                Log.AddTimed("Volviendo a restaurar los ficheros de la aplicación...");

                string backupPath = GetBackupFolder();

                foreach (string fileName in _backupList)
                {
                    string rutaSrc = Path.Combine(backupPath, fileName);
                    string rutaDest = Path.Combine(pathAplicacion, fileName);
                    try
                    {
                        // Overwrites the extracted file with the saved copy.
                        File.Copy(rutaSrc, rutaDest, true);
                    }
                    catch (Exception ex)
                    {
                        Log.AddTimed(string.Format("No se ha podido restaurar el fichero {0}", fileName));
                        Log.AddException(ex);
                        ok = false;
                    }
                    if (!ok)
                    {
                        // Stops at the first failed copy, so later files keep their extracted
                        // content.
                        break;
                    }
                }
            }
            return ok;
        } // Restore

        /// <summary>
        /// Obtiene el directorio temporal para hacer BACKUP
        /// </summary>
        /// <returns></returns>
        private static string GetBackupFolder()
        {
            // A fixed path under Path.GetTempPath, so it does not depend on which installation or
            // package is being processed.
            return Path.Combine(Path.GetTempPath(), BACKUP_FOLDER_NAME);
        } // GetBackupFolder

        /// <summary>
        /// Elimina el directorio temporal de Backup de la operación actual
        /// </summary>
        /// <returns></returns>
        public static bool EliminarBackup()
        {
            string backupPath = GetBackupFolder();

            bool ok = true;
            // A backup folder that does not exist counts as success.
            if (Directory.Exists(backupPath))
            {
                Log.AddTimed("Eliminando directorio de backup");

                try
                {
                    // The recursive delete also removes the subfolders Backup created.
                    Directory.Delete(backupPath, true);
                }
                catch (Exception ex)
                {
                    Log.AddTimed("No se ha podido borrar directorio temporal de backup");
                    Log.AddException(ex);
                    ok = false;
                }
            }
            return ok;
        } // EliminarBackup

        /// <summary>
        /// Extrae los ficheros del ZIP de actualización
        /// </summary>
        /// <returns></returns>
        public static bool ExtraerFicheros(string pathInstalacion, string zipFileName, string pathAplicacion)
        {
            bool ok = true;

            // path fichero ZIP
            string sZIP = FileNameToPath(pathInstalacion, zipFileName);

            // Logged before the existence check, so the log shows which path was tried.
            Log.AddTimed(string.Format("Extraer ficheros del ZIP de actualización {0}", sZIP));
            // identificar el fichero ZIP
            if (!File.Exists(sZIP))
            {
                // si no existe el fichero ZIP a descargar es porque ha habido un error
                Log.AddTimed(string.Format("No existe el fichero de actualización {0}", sZIP));
                ok = false;
            }

            if (ok)
            {
                // descomprimir los ficheros sobrescribiendo los existentes
                if (!ZipArchiveReader.ExtractArchive(sZIP, pathAplicacion, ExtractZipProgress, null))
                {
                    Log.AddTimed(string.Format("No se han podido extraer los ficheros del zip: {0}", sZIP));
                    ok = false;
                }
                Log.AddTimed("Ficheros extraídos correctamente.");
            }

            return ok;
        } // ExtraerFicheros

        /// <summary>
        /// Método que controla el evento de extracción de ficheros
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void ExtractZipProgress(object sender, Ionic.Zip.ExtractProgressEventArgs e)
        {
            if (e.EventType == Ionic.Zip.ZipProgressEventType.Extracting_AfterExtractEntry && !e.CurrentEntry.IsDirectory)
            {
                string cPath = System.IO.Path.Combine(e.ExtractLocation, e.CurrentEntry.FileName);
            }
        } // ExtractZipProgress

        /// <summary>
        /// Obtiene el ID del cfg ubicado en el directorio de aplicación
        /// </summary>
        /// <param name="applicationPath"></param>
        /// <returns></returns>
        public static string ObtenerIdAplicacionCfg(string applicationPath)
        {
            string sCfgFile = System.IO.Path.Combine(applicationPath, FICHERO_ASELITE_CFG);

            // obtener contenido del cfg
            try
            {
                string[] contenido = File.ReadAllLines(sCfgFile);
                // The identifier is the fifth line, upper-cased for TestActualización's
                // comparison. A file with fewer than five lines throws here and ends up as null.
                return contenido[4].ToUpperInvariant();
            }
            catch (Exception ex)
            {
                Log.AddTimed(string.Format("No se ha podido leer el archivo CFG: {0}", sCfgFile));
                Log.AddException(ex);
                // null means the CFG could not be read.
                return null;
            }
        } // ObtenerIdAplicacionCfg

        /// <summary>
        /// Actualiza el CFG ubicado en el directorio de aplicación
        /// </summary>
        /// <param name="applicationPath"></param>
        /// <returns></returns>
        public static bool ActualizarCfg(string applicationPath)
        {
            bool ok = true;

            string sCfgFile = System.IO.Path.Combine(applicationPath, FICHERO_ASELITE_CFG);

            Log.AddTimed(string.Format("Actualización CFG: {0}", sCfgFile));

            // identificar el fichero CFG
            if (!File.Exists(sCfgFile))
            {
                Log.AddTimed(string.Format("No existe el fichero de actualización {0}", sCfgFile));
                ok = false;
            }

            if (ok)
            {
                // leer como un array y escribirlo
                try
                {
                    string[] contenido = File.ReadAllLines(sCfgFile);

                    // Compares the fifth line case-insensitively. Only the idCfgA3Asesor case
                    // rewrites the file: it replaces that one line and writes every line back.
                    if (contenido[4].Equals(idCfgA3Asesor, StringComparison.OrdinalIgnoreCase))
                    {
                        contenido[4] = idCfgA3AsesorLite;
                        // WriteAllLines ends every line, the last one included, with a line
                        // terminator.
                        File.WriteAllLines(sCfgFile, contenido);
                        Log.AddTimed("Se actualiza CFG de A3Ase a A3AseLite");
                    }
                    else if (contenido[4].Equals(idCfgA3AsesorLite, StringComparison.OrdinalIgnoreCase))
                    {
                        // The file already holds the target identifier, so nothing is written and
                        // the result stays true.
                        Log.AddTimed("El CFG corresponde a la versión legal A3AseLite");
                    }
                    else
                    {
                        Log.AddTimed("El identificador en CFG no es el correcto, no se trata de A3Ase.");
                        // Any other identifier means the CFG is refused and nothing is written.
                        ok = false;
                    }
                }
                catch (Exception ex)
                {
                    Log.AddTimed(string.Format("No se ha podido leer o escribir el archivo CFG: {0}", sCfgFile));
                    Log.AddException(ex);
                    ok = false;
                }
            }

            return ok;
        } // ActualizarCfg

        /// <summary>
        /// Obtiene el directorio de la aplicación del registro o, si no está registrado, lo genera
        /// a partir del directorio de instalación y del directorio por defecto
        /// </summary>
        /// <param name="pathInstalacion">Directorio de instalación</param>
        /// <param name="appDefaultPath">Directorio por defecto de la aplicación</param>
        private static void GetPathInstalacion(string pathInstalacion, string appDefaultPath)
        {
            if (string.IsNullOrEmpty(_applicationPath))
            {
                // The registry value wins. The folder built from pathInstalacion and
                // appDefaultPath is used only when the registry gives an empty string.
                _applicationPath = WindowsRegistry.GetApplicationPath(null);
                if (string.IsNullOrEmpty(_applicationPath))
                {
                    _applicationPath = Path.Combine(pathInstalacion, appDefaultPath);
                }
                // The path is compacted and given a trailing separator, so a fallback of "D:\Inst"
                // plus "App" becomes "D:\Inst\App\".
                _applicationPath = CompactarPath(_applicationPath);
                if (!_applicationPath.EndsWith(Convert.ToString(Path.DirectorySeparatorChar)))
                {
                    _applicationPath += Path.DirectorySeparatorChar;
                }
            }
        } // GetPathInstalacion

        /// <summary>
        /// Devuelve el directorio de la aplicación calculado
        /// </summary>
        /// <returns></returns>
        public static string GetApplicationPath()
        {
            return _applicationPath;
        } // GetApplicationPath

        /// <summary>
        /// Devuelve la ruta completa de un fichero dentro del directorio indicado
        /// </summary>
        /// <param name="path">Directorio</param>
        /// <param name="fileName">Nombre del fichero</param>
        /// <returns></returns>
        private static string FileNameToPath(string path, string fileName)
        {
            // Path.Combine returns fileName unchanged when it is already rooted, so an absolute
            // ZIP name ignores the folder.
            return Path.Combine(path, fileName);
        } // FileNameToPath

        /// <summary>
        /// Compacta la ruta y elimina las referencias a ". . / ". Se utiliza cuando la instalación ha quedado registrada de forma muy antigua 
        /// y el instalador antiguo ha quedado registrrado un directorio malo (subir dos directorios de la raíz)
        /// </summary>
        /// <param name="path">Path a examinar</param>
        /// <returns>path reconstuido..</returns>
        public static string CompactarPath(string path)
        {
            // compactar directorio - Evitar a toda costa los ".\"
            int i;
            // Splits the path on the separator. Whenever a segment equals Setup.RUTA_RELATIVA,
            // that segment and the one before it are blanked, the path is rebuilt, and the scan
            // restarts. For segments C:, A, B, the marker and D, the result is C:\A\D.
            string[] dirs = path.Split(System.IO.Path.DirectorySeparatorChar);
            i = 0;
            do
            {
                if (dirs[i].Equals(Setup.RUTA_RELATIVA, StringComparison.Ordinal))
                {   // eliminar
                    // Path.Combine skips an empty part, so both blanked segments disappear from
                    // the rebuilt path.
                    dirs[i] = dirs[i - 1] = string.Empty;
                    path = string.Empty;
                    foreach (string dir in dirs)
                    {
                        if (dirs[i] != null)
                        {
                            path = Path.Combine(path, dir);
                            // Path.Combine adds no separator after a drive such as "C:", so one is
                            // appended here to get "C:\A" rather than "C:A".
                            if (path.EndsWith(Convert.ToString(Path.VolumeSeparatorChar)))
                            {
                                path += System.IO.Path.DirectorySeparatorChar;
                            }
                        }
                    }
                    // reconstruir
                    dirs = path.Split(System.IO.Path.DirectorySeparatorChar);
                    // Rescanning from the start means each further marker is matched against its
                    // new neighbour.
                    i = 0;
                }
                else
                {
                    i++;
                }
            } while (i < dirs.Length);
            // A path without the marker comes back unchanged.
            return path;
        } // CompactarPath

        /// <summary>
        /// Elimina el ZIP de instalación
        /// </summary>
        /// <returns></returns>
        public static bool EliminarZip(string pathInstalacion, string zipFileName)
        {
            bool ok = true;

            string sZip = FileNameToPath(pathInstalacion, zipFileName);
            Log.AddTimed(string.Format("Eliminar ZIP {0}", sZip));
            try
            {
                // File.Delete does not throw for a missing file in an existing folder, so an
                // already removed ZIP counts as success.
                File.Delete(sZip);
            }
            catch (Exception ex)
            {
                Log.AddTimed("No se ha podido eliminar el ZIP de instalación");
                Log.AddException(ex);
                ok = false;
            }

            return ok;
        } // EliminarZIP

        /// <summary>
        /// Archiva el ZIP a un directorio temporal en el mismo directorio de instalación
        /// </summary>
        /// <returns></returns>
        public static bool ArchivarZip(string pathInstalacion, string zipFileName)
        {
            bool ok = true;

            string sZip = FileNameToPath(pathInstalacion, zipFileName);
            Log.AddTimed(string.Format("Archivar ZIP {0}", sZip));
            // calcular el path del directorio de backup
            string backupPath = Path.Combine(pathInstalacion, BACKUP_PATH_NAME);
            // The archive folder, named by Setup.BACKUP_PATH_NAME, sits inside the installation
            // folder.
            if (!Directory.Exists(backupPath))
            {
                try
                {
                    Directory.CreateDirectory(backupPath);
                }
                catch (Exception ex)
                {
                    Log.AddTimed(string.Format("No se ha podido crear el directorio de backup {0}", backupPath));
                    Log.AddException(ex);
                    ok = false;
                }
            }

            if (ok)
            {
                // GetFileName keeps only the name part of zipFileName.
                backupPath = Path.Combine(backupPath, Path.GetFileName(zipFileName));
                // finalmente, archivar el fichero
                try
                {
                    if (File.Exists(backupPath))
                    {
                        // File.Move does not overwrite an existing target, so an older archived
                        // copy with the same name is deleted first.
                        File.Delete(backupPath);
                    }
                    File.Move(sZip, backupPath);
                }
                catch (Exception ex)
                {
                    Log.AddTimed(string.Format("No se ha podido mover al directorio de backup {0}", backupPath));
                    Log.AddException(ex);
                    ok = false;
                }
            }

            return ok;
        } // ArchivarZip

        /// <summary>
        /// Obtiene la versión instalada del programa
        /// </summary>
        /// <returns>Versión instalada, null si se da un error</returns>
        public static Version ObtenerVersionAplicacion(string applicationPath)
        {
            Version result = null;

            string sVersion = Path.Combine(applicationPath, FICHERO_ASELITE_VERSION);

            Log.AddTimed(string.Format("Leer fichero version: {0}", sVersion));
            // ObtenerVersionFichero logs its own failures, so only success is logged here.
            result = ObtenerVersionFichero(sVersion);
            if (result != null)
            {
                Log.AddTimed(string.Format("Es la versión actual de la aplicación:{0}", result.ToString()));
            }
            return result;
        } // ObtenerVersionAplicacion

        /// <summary>
        /// Lee la información de versión de la aplicación (actual)
        /// </summary>
        /// <returns>Objeto de tipo Version</returns>
        private static Version ObtenerVersionFichero(string sFichero)
        {
            Version result = null;
            // A missing file is logged and returns null without throwing.
            if (!System.IO.File.Exists(sFichero))
            {
                Log.AddTimed(string.Format("No existe el fichero de actualización {0}", sFichero));
                return result;
            }
            try
            {
                string[] sLineas = System.IO.File.ReadAllLines(sFichero);

                // The version must be on the second line and start, ignoring case, with one of the
                // two accepted prefixes. A file with fewer than two lines throws into the catch
                // below.
                if (sLineas[1].StartsWith(Setup.VERSION_ASELITE, StringComparison.OrdinalIgnoreCase) || sLineas[1].StartsWith(Setup.VERSION_ASELITE_2, StringComparison.OrdinalIgnoreCase))
                {
                    result = new Version(sLineas[1].Substring(8));
                }
                else
                {
                    // Throwing sends a wrong format through the same catch, so it is logged like
                    // any read error and yields null.
                    throw new Exception("El fichero de versiones no tiene el formato esperado.");
                }
            }
            catch (Exception ex)
            {
                Log.AddTimed(string.Format("No se ha podido obtener la versión del fichero: {0}", sFichero));
                Log.AddException(ex);
            }

            return result;
        } // ObtenerVersionFichero

        /// <summary>
        /// Cambia el directorio actual de ejecución al directorio de instalación de la aplicación
        /// </summary>
        /// <returns>directorio actual antes de la ejecución, null en caso de error</returns>
        /// <remarks>
        /// Para fijar la versión mínima de actualización requiere conocer el fichero de versiones del directorio de ejecución
        /// puede ocurrir que se haya ejecutado de la forma Habitual, desde el directorio temporal donde descomprime el Zip.
        /// Con esta función nos aseguramos de cambiar el DIR de ejecución al directorio de instalación donde estén los 
        /// ficheros del programa (no apra descomprimir, únicamente para ejecutar las pruebas)
        /// </remarks>
        public static string ChangeCurrentPath()
        {
            string o;
            try
            {
                // The previous directory is returned so the caller can switch back.
                o = Directory.GetCurrentDirectory();
                // Uses the folder of the entry assembly, not this library's, so files are looked
                // up beside the running executable.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
            }
            catch (Exception)
            {
                // null also when only the change failed; in that case the current directory is
                // unchanged.
                o = null;
            }
            return o;
        } // ChangeCurrentPath
    }
}
