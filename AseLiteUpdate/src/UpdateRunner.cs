/// <summary>
/// Drives one update run: it switches the working directory, takes a concurrency lock, reads paths
/// from settings and, when Setup.TestActualización returns true, applies each update archive in
/// turn. Each step is written to a log that is saved at the end unless an argument turns saving
/// off. Every archive is backed up before extraction and restored if extraction fails, and
/// ApplyUpdates stops at the first failure. LoadConfiguration fills the static path fields that the
/// later steps read, so it must run before them.
/// </summary>
internal static class UpdateRunner
{
    private static string executableDirectory;

    private static string updatePath;

    private static string updateZipFileName;

    private static string appPath;

    private static bool saveLog = true;

    public static void Run(string[] args)
    {
        string previousDirectory = AseLiteInstalUtils.Setup.ChangeCurrentPath();
        // A null result ends the run before any lock is taken or any log is started.
        if (previousDirectory == null)
        {
            return;
        }
        if (AseLiteInstalUtils.ConcurrencyManager.ActivarBloqueoConcurrencia())
        {
            if (LoadConfiguration(args))
            {
                if (AseLiteInstalUtils.Setup.TestActualización(updatePath, updateZipFileName, appPath))
                {
                    AseLiteInstalUtils.Log.AddTimed(StringResolver.Resolve(-1800103647));
                    ApplyUpdates(AseLiteInstalUtils.Setup.GetApplicationPath());
                }
                else
                {
                    AseLiteInstalUtils.Log.AddTimed(StringResolver.Resolve(-1800103666));
                }
            }
            // Runs even when configuration failed, so the saved log includes the lines
            // LoadConfiguration wrote before it stopped.
            FinishLog();
            AseLiteInstalUtils.ConcurrencyManager.LiberarBloqueoConcurrencia();
        }
        // Restores the directory returned by ChangeCurrentPath, whether or not the concurrency
        // lock was obtained.
        System.IO.Directory.SetCurrentDirectory(previousDirectory);
    }

    /// <summary>
    /// Fills executableDirectory, updatePath, updateZipFileName and appPath, logging each one, and
    /// returns false at the first check that fails.
    /// </summary>
    private static bool LoadConfiguration(string[] args)
    {
        System.Version version;
        bool result = true;
        // Any argument equal to the resolved switch, compared case-insensitively, turns off saving
        // the log; repeating it has no further effect.
        foreach (string arg in args)
        {
            if (arg.Equals(StringResolver.Resolve(-1800103568), System.StringComparison.OrdinalIgnoreCase))
            {
                saveLog = false;
            }
        }
        AseLiteInstalUtils.Log.Initialize();
        AseLiteInstalUtils.Log.Add(new string('=', 80));
        AseLiteInstalUtils.Log.AddTimed(StringResolver.Resolve(-1800103609));
        AseLiteInstalUtils.Log.Add(string.Format(StringResolver.Resolve(-1800103587), System.Environment.MachineName));
        AseLiteInstalUtils.Log.Add(string.Format(StringResolver.Resolve(-1800103501), System.Environment.UserDomainName));
        AseLiteInstalUtils.Log.Add(string.Format(StringResolver.Resolve(-1800103536), System.Environment.UserName));
        AseLiteInstalUtils.Log.Add(string.Format(StringResolver.Resolve(-1800103439), System.Environment.OSVersion.VersionString));
        // Taken from the executing assembly's location, so relative setting paths below resolve
        // against the program's folder rather than the current directory.
        executableDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        AseLiteInstalUtils.Log.Add(string.Format(StringResolver.Resolve(-1800103468), executableDirectory));
        // Requires a drive-letter path such as C:\app; a UNC path like \\server\share has '\' at
        // index 1 and stops the run here.
        if (executableDirectory[1] != ':')
        {
            AseLiteInstalUtils.Log.Add(StringResolver.Resolve(-1800103882));
            return false;
        }
        version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
        // Invariant culture keeps the version text the same on every locale.
        string versionText = string.Format(System.Globalization.CultureInfo.InvariantCulture, StringResolver.Resolve(-1800103910),
            version.Major,
            version.Minor,
            version.Build,
            version.Revision);
        AseLiteInstalUtils.Log.Add(string.Format(StringResolver.Resolve(-1800103824), versionText));
        updatePath = AseLiteUpdate.Properties.Settings.Default.UpdateDefaultPath;
        if (string.IsNullOrEmpty(updatePath))
        {
            AseLiteInstalUtils.Log.Add(StringResolver.Resolve(-1800103841));
            return false;
        }
        // Path.Combine returns the setting unchanged when it is already rooted; otherwise it joins
        // the setting to the executable folder.
        updatePath = System.IO.Path.Combine(executableDirectory, updatePath);
        updatePath = AseLiteInstalUtils.Setup.CompactarPath(updatePath);
        AseLiteInstalUtils.Log.Add(string.Format(StringResolver.Resolve(-1800103692), updatePath));
        updateZipFileName = AseLiteUpdate.Properties.Settings.Default.UpdateZipFileName;
        if (string.IsNullOrEmpty(updateZipFileName))
        {
            AseLiteInstalUtils.Log.Add(StringResolver.Resolve(-1800103725));
            return false;
        }
        AseLiteInstalUtils.Log.Add(string.Format(StringResolver.Resolve(-1800103064), updateZipFileName));
        appPath = AseLiteUpdate.Properties.Settings.Default.AppDefaultPath;
        if (string.IsNullOrEmpty(appPath))
        {
            AseLiteInstalUtils.Log.Add(StringResolver.Resolve(-1800103073));
            return false;
        }
        appPath = System.IO.Path.Combine(executableDirectory, appPath);
        appPath = AseLiteInstalUtils.Setup.CompactarPath(appPath);
        AseLiteInstalUtils.Log.Add(string.Format(StringResolver.Resolve(-1800102933), appPath));
        AseLiteInstalUtils.Log.AddTimed(StringResolver.Resolve(-1800102951));
        return result;
    }

    /// <summary>
    /// Closes the log block with an 80-character rule and saves it under the assembly name plus a
    /// resolved suffix, unless saving was turned off.
    /// </summary>
    private static void FinishLog()
    {
        AseLiteInstalUtils.Log.AddTimed(StringResolver.Resolve(-1800103361));
        AseLiteInstalUtils.Log.Add(new string('=', 80));
        if (saveLog)
        {
            AseLiteInstalUtils.Log.Save(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + StringResolver.Resolve(-1800103414), false);
        }
    }

    /// <summary>
    /// Applies archives in the order Setup.FicherosActualizacion yields them and stops at the first
    /// failure; the application version is read again only when every archive succeeded.
    /// </summary>
    private static bool ApplyUpdates(string applicationPath)
    {
        bool success = true;
        foreach (System.Collections.Generic.KeyValuePair<System.Version, string> entry in AseLiteInstalUtils.Setup.FicherosActualizacion(updatePath, updateZipFileName))
        {
            success = ApplyUpdate(applicationPath, entry.Key, entry.Value);
            if (!success)
            {
                break;
            }
        }
        if (success)
        {
            AseLiteInstalUtils.Setup.ObtenerVersionAplicacion(applicationPath);
        }
        return success;
    }

    /// <summary>
    /// On success this removes the backup, updates the configuration and records a successful
    /// statistic. When extraction fails it restores, records a failed statistic naming the file and
    /// returns false. A failed backup returns false with nothing more done or logged here.
    /// </summary>
    private static bool ApplyUpdate(string applicationPath, System.Version version, string fileName)
    {
        bool success = true;
        AseLiteInstalUtils.Log.AddTimed(string.Format(StringResolver.Resolve(-1800103393), version.ToString(), fileName));
        if (AseLiteInstalUtils.Setup.Backup(updatePath, fileName, applicationPath))
        {
            if (AseLiteInstalUtils.Setup.ExtraerFicheros(updatePath, fileName, applicationPath))
            {
                AseLiteInstalUtils.Setup.EliminarBackup();
                AseLiteInstalUtils.Setup.ActualizarCfg(applicationPath);
                new AseLiteInstalUtils.Estadistica
                {
                    Operacion = AseLiteInstalUtils.Estadistica.Operaciones.Actualizacion,
                    AseLitePath = applicationPath,
                    AseLiteVersion = version,
                    Resultado = true,
                    DescripcionError = string.Empty
                }.Grabar(executableDirectory);
                AseLiteInstalUtils.Log.AddTimed(StringResolver.Resolve(-1800103338));
            }
            else
            {
                AseLiteInstalUtils.Log.AddTimed(StringResolver.Resolve(-1800103295));
                // The backup is deleted only after a successful Restore, so a failed restore
                // leaves it in place.
                if (AseLiteInstalUtils.Setup.Restore(applicationPath))
                {
                    AseLiteInstalUtils.Setup.EliminarBackup();
                }
                new AseLiteInstalUtils.Estadistica
                {
                    Operacion = AseLiteInstalUtils.Estadistica.Operaciones.Actualizacion,
                    AseLitePath = applicationPath,
                    AseLiteVersion = version,
                    Resultado = false,
                    DescripcionError = StringResolver.Resolve(-1800103214) + fileName
                }.Grabar(executableDirectory);
                success = false;
            }
        }
        else
        {
            success = false;
        }
        return success;
    }
}
