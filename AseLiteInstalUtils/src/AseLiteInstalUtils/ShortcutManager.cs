/*
 * Creates Windows .LNK shortcuts through the Windows Script Host shell object, reached by late
 * binding. IWshShortcut declares the dispatch ids of the shortcut object so its properties can be
 * set through typed calls. ShortcutManager asks a shared WScript.Shell instance for one shortcut
 * object per call, fills it in and saves it. Errors never reach the caller as exceptions: Create
 * returns false and keeps the exception for GetLastException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;


namespace AseLiteInstalUtils
{
    // estas propiedades se han tratado de recuperar pero no hay documentación de "windows script host"
    // y se ha tenido que optar por crearlas "on the fly". Si se requieren nuevas propiedades no recuperadas
    // por el método convencional se pueden encontrar probando.

    /// <summary>
    /// Interfaz de Windows Script Host para acceso a ficheros *.LNK (accesos directos)
    /// </summary>
    [ComImport]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [TypeLibType(0x1040)]
    public interface IWshShortcut
    {
        /// <summary>
        /// Read-only full path of the shortcut file this object stands for.
        /// </summary>
        [DispId(0)]
        string FullName { [DispId(0)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get; }

        [DispId(1000)]
        string Arguments { [DispId(1000)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
            [DispId(1000)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set; }

        [DispId(1001)]
        string Description { [DispId(1001)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
            [DispId(1001)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set; }

        [DispId(1002)]
        string Hotkey { [DispId(1002)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
            [DispId(1002)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set; }

        [DispId(1003)]
        string IconLocation { [DispId(1003)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
            [DispId(1003)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set; }

        /// <summary>
        /// RelativePath has only a setter here, so it can be written but not read through this
        /// interface.
        /// </summary>
        [DispId(1004)]
        string RelativePath { [DispId(1004)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set; }

        [DispId(1005)]
        string TargetPath { [DispId(1005)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
            [DispId(1005)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set; }

        /// <summary>
        /// WindowStyle is the integer show-window code the shortcut starts its target with.
        /// </summary>
        [DispId(1006)]
        int WindowStyle { [DispId(1006)]
        get;
            [DispId(1006)]
        [param: In]
        set; }

        [DispId(1007)]
        string WorkingDirectory { [DispId(1007)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
            [DispId(1007)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set; }

        /// <summary>
        /// Load reads an existing shortcut file into the object. Create never calls it.
        /// </summary>
        [TypeLibFunc(0x40)]
        [DispId(2000)]
        void Load([In][MarshalAs(UnmanagedType.BStr)] string PathLink);

        /// <summary>
        /// Nothing reaches the disk until Save is called.
        /// </summary>
        [DispId(2001)]
        void Save();
    }

    // ver https://www.codeproject.com/Articles/10015/Creating-Shortcuts-through-Shell-Programming
    // ver https://msdn.microsoft.com/en-us/library/aa972820.aspx

    /// <summary>
    /// Métodos de creación y gestión de ficheros *.LNK (accesos directos de Windows) mediante la funcionalidad
    /// de Windows Script Host
    /// </summary>
    public static class ShortcutManager
    {
        /// <summary>
        /// Both shell fields are built in the static initializer on first use of the class. If the
        /// ProgID is not registered, the type is null and CreateInstance throws. That error appears
        /// as a TypeInitializationException rather than through Create's false result.
        /// </summary>
        private static Type tWshShell = Type.GetTypeFromProgID("WScript.Shell");
        private static object oWshShell = Activator.CreateInstance(tWshShell);

        /// <summary>
        /// Shared by all callers and overwritten by each Create, so GetLastException describes only
        /// the most recent call.
        /// </summary>
        private static volatile Exception _ex;

        /// <summary>
        /// Crear un fichero LNK (Acceso directo) en Windows
        /// </summary>
        /// <param name="lnkFileName">El fichero LNK a crear con su path</param>
        /// <param name="targetPath">Fichero destino al que apunta el acceso directo</param>
        /// <param name="arguments">Argumentos del acceso directo</param>
        /// <param name="description">Descripción del acceso directo en Windows</param>
        /// <param name="iconPath">Este path indica el fichero con el icono a utilizar en el acceso directo, si se indica este parámetro se utilizará 
        /// este icono en lugar del incluido en el fichero origen. Si el icono está incluido dentro del fichero origen hay que añadir al final ",0" 
        /// indicando la posición del icono</param>
        /// <param name="workingDirectory">El directorio en el que se ejecuta el producto origen, si es nulo se utiliza el del path anterior</param>
        /// <returns>true si la operción es con éxito</returns>
        /// <remarks>
        /// Basado en
        /// https://www.codeproject.com/Articles/10015/Creating-Shortcuts-through-Shell-Programming
        /// Inspirado en
        /// http://stackoverflow.com/a/3681848/1987487
        /// </remarks>
        public static bool Create(string lnkFileName, string targetPath, string arguments, string workingDirectory, string description, string iconPath)
        {
            bool ok = true;

            // Cleared first so a success after an earlier failure reports no exception.
            ClearLastException();

            try
            {
                // CreateShortcut returns a shortcut object for lnkFileName without writing
                // anything yet. The as cast gives null if the object lacks IWshShortcut, and the
                // NullReferenceException on the next line lands in the catch.
                IWshShortcut oWshSC = tWshShell.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, oWshShell, new object[] { lnkFileName }) as IWshShortcut;
                oWshSC.Description = description;
                oWshSC.TargetPath = targetPath;
                oWshSC.Arguments = arguments;
                if (string.IsNullOrEmpty(workingDirectory))
                {
                    // With no working directory given, the target's own folder is used.
                    workingDirectory = Path.GetDirectoryName(targetPath);
                }
                if (workingDirectory.EndsWith(Convert.ToString(Path.DirectorySeparatorChar)))
                {
                    // Drops one trailing separator, so "C:\App\" becomes "C:\App". A target at a
                    // drive root gives "C:\" from GetDirectoryName, which becomes "C:".
                    workingDirectory = workingDirectory.Substring(0, workingDirectory.Length - 1);
                }
                oWshSC.WorkingDirectory = workingDirectory;
                if (!string.IsNullOrEmpty(iconPath))
                {
                    // Without iconPath the icon property is left as the shell object set it.
                    oWshSC.IconLocation = iconPath;
                }
                oWshSC.Save();
            }
            catch (Exception ex)
            {
                _ex = ex;
                ok = false;
            }

            // false means the shortcut may not have been written; GetLastException gives the
            // reason.
            return ok;
        } // Create


        /// <summary>
        /// inicializar cualquier excepción del anterior uso.
        /// </summary>
        private static void ClearLastException()
        {
            _ex = null;
        } // ClearLastException

        /// <summary>
        /// Obtener la última excepción producida
        /// </summary>
        /// <returns>La última excepción si la última función ha producido un error. Nulo en caso contrario.</returns>
        public static Exception GetLastException()
        {
            return _ex;
        } // GetLastException
    } // public static class ShortcutManager
}
