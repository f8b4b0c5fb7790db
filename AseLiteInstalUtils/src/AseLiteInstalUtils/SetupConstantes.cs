namespace AseLiteInstalUtils
{
    /// <summary>
    /// Constantes de ficheros, rutas y claves del registro que emplean el instalador y el actualizador
    /// </summary>
    public static partial class Setup
    {
        #region ficheros de la aplicación
        public const string FICHERO_ASELITE_EXE = "ASELite.exe";
        public const string FICHERO_ASELITE_INI = "ASELite.ini";
        public const string FICHERO_ASELITE_CFG = "ASELite.cfg";
        public const string FICHERO_ASELITE_VERSION = "version.txt";

        // prefijos de la segunda línea del fichero de versiones (ambos de 8 caracteres)
        public const string VERSION_ASELITE = "Version=";
        public const string VERSION_ASELITE_2 = "Versión=";

        public const string LOG_FILE_EXT = ".log";
        #endregion

        #region rutas
        // paso al directorio padre que elimina CompactarPath
        public const string RUTA_RELATIVA = "..";

        // directorio de backup bajo el directorio temporal
        public const string BACKUP_FOLDER_NAME = "AseLiteBackup";

        // directorio donde se archivan los ZIP dentro del directorio de instalación
        public const string BACKUP_PATH_NAME = "Archivo";
        #endregion

        #region registro de Windows (LOCAL_MACHINE)
        // prefijos de clave a los que se añade el ID de aplicación
        public const string REGPATH_SOFTWARE = @"SOFTWARE\";
        public const string REGPATH_SOFTWARE_W64 = @"SOFTWARE\Wow6432Node\";
        public const string REGPATH_SHELLFOLDERS = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";

        // ID de aplicación: componentes y AseLite
        public const string REGID_A3 = "A3";
        public const string REGID_A3X = "A3X";

        // valores: ruta de trabajo de la aplicación y ruta de los componentes
        public const string REGVAL_WORKPATH = "WorkPath";
        public const string REGVAL_TOOLPATH = "ToolPath";
        #endregion
    }
}
