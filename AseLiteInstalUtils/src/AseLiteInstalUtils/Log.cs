/*
 * Collects log lines in one process-wide in-memory buffer and writes it to disk on demand.
 * Initialize must run first, because every other method appends to the StringBuilder it creates.
 * AddTimed and AddException are built on Add, and AddLogFile merges an existing log file into the
 * buffer. Save flushes the whole buffer to a file beside the executing assembly or to a given
 * path, appending by default.
 */
using System;
using System.Reflection;
using System.Text;
using System.IO;


namespace AseLiteInstalUtils
{
    public static class Log
    {

        #region campos privados

        /// <summary>
        /// Null until Initialize runs, so any add method called earlier throws
        /// NullReferenceException. Save does not clear it.
        /// </summary>
        private static StringBuilder _sb;

        #endregion

        #region métodos públicos

        /// <summary>
        /// Inicializa un Log en blanco
        /// </summary>
        public static void Initialize()
        {
            _sb = new StringBuilder();
        }

        /// <summary>
        /// Añade al Log un mensaje marcado con fecha/hora del sistema (UTC)
        /// </summary>
        /// <param name="s"></param>
        public static void AddTimed(string s)
        {
            // Uses UTC with an hour that is not zero-padded, so 9:05:07 is written as "-9:05:07"
            // after the eight-digit date.
            Add(string.Format("[{0}] {1}", DateTime.UtcNow.ToString("yyyyMMdd-H:mm:ss"), s));
        }

        /// <summary>
        /// Añade al Log un mensaje de excepción
        /// </summary>
        /// <param name="ex">Excepción a añadir</param>
        public static void AddException(Exception ex)
        {
            Add("EXCEPTION!");
            Add(ex.Message);
            // Only one level of inner exception is written. Deeper inner exceptions and stack
            // traces are left out.
            if (ex.InnerException != null)
            {
                Add(string.Empty);
                Add("InnerException:");
                Add(ex.InnerException.Message);
            }
        } // AddException

        /// <summary>
        /// Añade contenido de un fichero de log existente al log actual
        /// </summary>
        /// <param name="fileName">novre del fichero</param>
        /// <returns>true si la lectura es correcta, false si se ha producido un error</returns>
        public static bool AddLogFile(string fileName)
        {
            bool ok = true;

            // A bare file name with no folder part is resolved against the executing assembly's
            // folder, not the current directory.
            if (string.IsNullOrEmpty(Path.GetDirectoryName(fileName)))
            {
                fileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fileName);
            }

            // A missing file is not an error: nothing is added and the result is true.
            if (File.Exists(fileName))
            {
                try
                {
                    string sLogAux = File.ReadAllText(fileName);
                    _sb.Append(sLogAux);
                }
                catch (Exception ex)
                {
                    // A read failure is logged into this same buffer and reported as false.
                    AddTimed(string.Format("AddLogFile({0})", fileName));
                    AddException(ex);
                    ok = false;
                }
            }
            return ok;
        } // AddLogFile

        /// <summary>
        /// Añade al registro de eventos una línea de texto
        /// </summary>
        /// <param name="s">Información a añadir al registro</param>
        public static void Add(string s)
        {
            _sb.AppendLine(s);
        }

        /// <summary>
        /// Graba en disco el registro de eventos
        /// </summary>
        /// <returns>true si todo ok, false si se produce un error</returns>
        public static bool Save()
        {
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            string myApplicationPath = Path.GetDirectoryName(myAssembly.Location);
            // The default log is the executing assembly's simple name plus Setup.LOG_FILE_EXT,
            // placed in the assembly's folder.
            string logFileName = myAssembly.GetName().Name + Setup.LOG_FILE_EXT;

            logFileName = Path.Combine(myApplicationPath, logFileName);

            return Save(logFileName);
        }

        /// <summary>
        /// Graba en disco la información del registro de eventos en el fichero indicado
        /// </summary>
        /// <param name="fileName">Fichero de log en el que grabar la información del registro</param>
        /// <returns>true si todo ok, false si se produce un error</returns>
        public static bool Save(string fileName, bool create = false)
        {
            bool ok = true;

            // An empty buffer writes nothing and still returns true.
            if (_sb.Length > 0)
            {
                if (string.IsNullOrEmpty(Path.GetDirectoryName(fileName)))
                {
                    fileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fileName);
                }

                try
                {
                    // create replaces the file. Without it the text is appended, so saving twice
                    // without a new Initialize writes the same lines twice.
                    if (create)
                    {
                        File.WriteAllText(fileName, _sb.ToString());
                    }
                    else
                    {
                        File.AppendAllText(fileName, _sb.ToString());
                    }
                }
                catch
                {
                    // I/O errors are not rethrown; the only sign of them is the false result.
                    return false;
                }
            }

            return ok;
        } // Save
        #endregion
    }
}
