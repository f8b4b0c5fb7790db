/*
 * Drives the installer library against real temporary folders and the machine registry. Each test
 * builds its own inputs (zip archives, version, cfg and ini files, registry keys), calls the
 * static Setup, Log, ConcurrencyManager and WindowsRegistry members or an Estadistica and
 * LicenseServerInfo object, and checks both the boolean result and the files left behind. Every
 * temporary folder comes from one helper that records it so that Dispose can delete it after the
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AseLiteInstalUtils;
using Ionic.Zip;
using Microsoft.Win32;
using Xunit;

public class LibreriaTests : IDisposable
{
    /// <summary>
    /// Folders handed out by CarpetaTemporal; xUnit builds a new instance for each test, so this
    /// list only holds that test's folders.
    /// </summary>
    private readonly List<string> carpetas = new List<string>();

    public LibreriaTests()
    {
        // los programas inicializan el log antes de llamar a la librería
        Log.Initialize();
    }

    /// <summary>
    /// Runs after each test and removes every recorded folder recursively, including whatever the
    /// library wrote into it.
    /// </summary>
    public void Dispose()
    {
        foreach (string carpeta in carpetas)
        {
            Directory.Delete(carpeta, true);
        }
    }

    /// <summary>
    /// The random file name gives each call its own folder under the system temp path, and
    /// registering it here ties its lifetime to the test.
    /// </summary>
    private string CarpetaTemporal()
    {
        string carpeta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(carpeta);
        carpetas.Add(carpeta);
        return carpeta;
    }

    /// <summary>
    /// Arguments come in pairs, an entry name then its text content, so an even count is expected;
    /// a name with a slash such as sub/b.txt puts the entry in a subfolder of the archive.
    /// </summary>
    private static void CrearZip(string fichero, params string[] nombresYContenidos)
    {
        using (ZipFile zip = new ZipFile())
        {
            for (int i = 0; i < nombresYContenidos.Length; i += 2)
            {
                zip.AddEntry(nombresYContenidos[i], nombresYContenidos[i + 1]);
            }
            zip.Save(fichero);
        }
    }

    [Fact]
    public void ActualizaLaAplicacionDesdeElZipYRestaura()
    {
        string instalacion = CarpetaTemporal();
        string app = CarpetaTemporal();
        // The zip carries a replacement a.txt and a new file in a subfolder, while the app folder
        // only has the old a.txt, so the test covers both overwriting and creating.
        CrearZip(Path.Combine(instalacion, "a.zip"), "a.txt", "nuevo", "sub/b.txt", "nuevo b");
        File.WriteAllText(Path.Combine(app, "a.txt"), "anterior");

        // Backup has to run before extraction so that Restore has the previous content to bring
        // back.
        Assert.True(Setup.Backup(instalacion, "a.zip", app));
        Assert.True(Setup.ExtraerFicheros(instalacion, "a.zip", app));
        Assert.Equal("nuevo", File.ReadAllText(Path.Combine(app, "a.txt")));
        Assert.Equal("nuevo b", File.ReadAllText(Path.Combine(app, "sub", "b.txt")));
        Assert.True(Setup.Restore(app));
        Assert.Equal("anterior", File.ReadAllText(Path.Combine(app, "a.txt")));
        Assert.True(Setup.EliminarBackup());
        // EliminarBackup removes the BACKUP_FOLDER_NAME folder under the temp path.
        Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), Setup.BACKUP_FOLDER_NAME)));

        // errores: sin zip, zip dañado; sin directorio de aplicación no hay nada que copiar
        File.WriteAllText(Path.Combine(instalacion, "roto.zip"), "no es un zip");
        // no.zip never exists and roto.zip holds plain text that cannot be opened as an archive.
        Assert.False(Setup.Backup(instalacion, "no.zip", app));
        Assert.False(Setup.Backup(instalacion, "roto.zip", app));
        Assert.True(Setup.Backup(instalacion, "a.zip", Path.Combine(app, "no")));
        Assert.False(Setup.ExtraerFicheros(instalacion, "no.zip", app));
        Assert.False(Setup.ExtraerFicheros(instalacion, "roto.zip", app));
    }

    [Fact]
    public void ObtieneLaVersionInstalada()
    {
        string app = CarpetaTemporal();
        string fichero = Path.Combine(app, Setup.FICHERO_ASELITE_VERSION);
        // With no version file the method returns null rather than throwing.
        Assert.Null(Setup.ObtenerVersionAplicacion(app));

        // The second line carries a known prefix followed by the version; the second prefix also
        // accepts a two-part value such as 5.6, and any other prefix gives null.
        File.WriteAllLines(fichero, new[] { "AseLite", Setup.VERSION_ASELITE + "1.2.3.4" });
        Assert.Equal(new Version(1, 2, 3, 4), Setup.ObtenerVersionAplicacion(app));
        File.WriteAllLines(fichero, new[] { "AseLite", Setup.VERSION_ASELITE_2 + "5.6" });
        Assert.Equal(new Version(5, 6), Setup.ObtenerVersionAplicacion(app));
        File.WriteAllLines(fichero, new[] { "AseLite", "Release:1.2.3.4" });
        Assert.Null(Setup.ObtenerVersionAplicacion(app));
    }

    [Fact]
    public void ActualizaElIdDelCfg()
    {
        string app = CarpetaTemporal();
        string cfg = Path.Combine(app, Setup.FICHERO_ASELITE_CFG);
        // Without the cfg file the update fails.
        Assert.False(Setup.ActualizarCfg(app));

        // The id sits on the fifth line (index 4); this value must be read as idCfgA3Asesor and
        // then rewritten as idCfgA3AsesorLite.
        File.WriteAllLines(cfg, new[] { "1", "2", "3", "4", "a3ase" });
        Assert.Equal(Setup.idCfgA3Asesor, Setup.ObtenerIdAplicacionCfg(app));
        Assert.True(Setup.ActualizarCfg(app));
        Assert.Equal(Setup.idCfgA3AsesorLite, File.ReadAllLines(cfg)[4]);
        // A second call on a file that already holds the new id still returns true, while an
        // unknown id makes it fail.
        Assert.True(Setup.ActualizarCfg(app));
        Assert.Equal(Setup.idCfgA3AsesorLite, Setup.ObtenerIdAplicacionCfg(app));

        File.WriteAllLines(cfg, new[] { "1", "2", "3", "4", "OTRO" });
        Assert.False(Setup.ActualizarCfg(app));
    }

    [Fact]
    public void TestInstalacionPideElZipYUnaAplicacionIncompleta()
    {
        string instalacion = CarpetaTemporal();
        Directory.CreateDirectory(Path.Combine(instalacion, "app"));
        // The application subfolder alone is not enough; the zip must also be in the installation
        // folder.
        Assert.False(Setup.TestInstalacion(instalacion, "a.zip", "app"));

        CrearZip(Path.Combine(instalacion, "a.zip"), "a.txt", "a");
        Assert.True(Setup.TestInstalacion(instalacion, "a.zip", "app"));
    }

    [Fact]
    public void CompactarPathQuitaCadaPasoAlPadre()
    {
        // Each .. drops the segment before it: a/b/c/../../d loses c and then b, giving a/d, and a
        // path without .. comes back unchanged.
        char s = Path.DirectorySeparatorChar;
        Assert.Equal("a" + s + "d", Setup.CompactarPath(string.Join(s.ToString(), "a", "b", "c", "..", "..", "d")));
        Assert.Equal("a" + s + "b", Setup.CompactarPath("a" + s + "b"));
    }

    [Fact]
    public void ElBloqueoSoloSeTomaUnaVez()
    {
        // The lock is static state: a second activation fails until it is released, and the test
        // releases it at the end so no lock stays held.
        Assert.True(ConcurrencyManager.ActivarBloqueoConcurrencia());
        Assert.False(ConcurrencyManager.ActivarBloqueoConcurrencia());
        Assert.True(ConcurrencyManager.LiberarBloqueoConcurrencia());
        Assert.True(ConcurrencyManager.ActivarBloqueoConcurrencia());
        Assert.True(ConcurrencyManager.LiberarBloqueoConcurrencia());
    }

    [Fact]
    public void ElLogSeGrabaYSeAmplia()
    {
        string carpeta = CarpetaTemporal();
        string fichero = Path.Combine(carpeta, "a.log");
        string copia = Path.Combine(carpeta, "b.log");
        // Right after Initialize the log is empty, and saving then succeeds without creating the
        // file.
        Assert.True(Log.Save(fichero, true));
        Assert.False(File.Exists(fichero));

        Log.Add("uno");
        // AddTimed puts a bracketed stamp before the text, hence the check for "] dos";
        // AddException also writes the inner exception's message.
        Log.AddTimed("dos");
        Log.AddException(new Exception("tres", new Exception("cuatro")));
        Assert.True(Log.Save(fichero, true));
        string texto = File.ReadAllText(fichero);
        Assert.Contains("uno", texto);
        Assert.Contains("] dos", texto);
        Assert.Contains("tres", texto);
        Assert.Contains("cuatro", texto);

        // The second argument chooses overwrite (true) or append (false), so appending the same
        // log doubles the text.
        Assert.True(Log.Save(fichero, false));
        Assert.Equal(texto + texto, File.ReadAllText(fichero));

        // After the reset, AddLogFile loads the saved file's text into the log, so saving to
        // another file reproduces it.
        Log.Initialize();
        Assert.True(Log.AddLogFile(fichero));
        Assert.True(Log.Save(copia, true));
        Assert.Equal(texto + texto, File.ReadAllText(copia));
    }

    /// <summary>
    /// Saves a record into a fresh folder and returns the text of the single file it must contain.
    /// </summary>
    private string Grabar(Estadistica stat)
    {
        string carpeta = CarpetaTemporal();
        Assert.True(stat.Grabar(carpeta));
        return File.ReadAllText(Assert.Single(Directory.GetFiles(carpeta)));
    }

    [Fact]
    public void EstadisticaGrabaUnRegistro()
    {
        Estadistica stat = new Estadistica();
        stat.Operacion = Estadistica.Operaciones.Instalacion;
        // The = and ; characters of the path are written as underscores, so /ruta=app;1 becomes
        // /ruta_app_1.
        stat.AseLitePath = "/ruta=app;1";
        stat.AseLiteVersion = new Version(1, 2);
        stat.Resultado = true;
        // While Resultado is true the error description is left out of the record.
        stat.DescripcionError = "fallo";
        string registro = Grabar(stat);
        Assert.Contains("/ruta_app_1", registro);
        Assert.DoesNotContain("fallo", registro);

        string carpeta = CarpetaTemporal();
        // Once license data has been read from the ini, a failed result records the error text
        // along with the upper-cased license server name and client code.
        File.WriteAllText(Path.Combine(carpeta, Setup.FICHERO_ASELITE_INI), "[A3LITE]\nGeneral=s\nTcpPort=1\nClientCode=cliente\nLicenseServer=licencias\n");
        stat.LicenseInfo = new LicenseServerInfo();
        Assert.True(stat.LicenseInfo.LeerIni(carpeta));
        stat.Resultado = false;
        registro = Grabar(stat);
        Assert.Contains("fallo", registro);
        Assert.Contains("LICENCIAS", registro);
        Assert.Contains("CLIENTE", registro);

        // Without a version the record is not written and Grabar returns false.
        stat.AseLiteVersion = null;
        Assert.False(stat.Grabar(CarpetaTemporal()));
    }

    [Fact]
    public void LeerIniLeeElServidorDeLicencias()
    {
        string carpeta = CarpetaTemporal();
        string ini = Path.Combine(carpeta, Setup.FICHERO_ASELITE_INI);
        LicenseServerInfo info = new LicenseServerInfo();
        Assert.False(info.LeerIni(carpeta));

        // Only the [A3LITE] section is used: its values are trimmed and upper-cased and TcpPort is
        // parsed as unsigned, while the same key in another section is ignored.
        File.WriteAllText(ini, "[Otra]\nGeneral=no\n[A3LITE]\nGeneral = servidor1 \nTcpPort=8080\nClientCode=c123\nLicenseServer=licencias\n");
        Assert.True(info.LeerIni(carpeta));
        Assert.Equal("SERVIDOR1", info.ServerName);
        Assert.Equal(8080u, info.TcpPort);
        Assert.Equal("C123", info.ClientCode);
        Assert.Equal("LICENCIAS", info.LicenseServerName);

        // A section without LicenseServer makes LeerIni fail.
        File.WriteAllText(ini, "[A3LITE]\nGeneral=servidor1\nTcpPort=8080\nClientCode=c123\n");
        Assert.False(new LicenseServerInfo().LeerIni(carpeta));
    }

    [Fact]
    public void LeeLasRutasDelRegistro()
    {
        // A random key name keeps runs apart; the id passed on is the key name without the
        // software path prefix, and writing under the local machine hive needs the rights to
        // create keys there.
        string clave = Setup.REGPATH_SOFTWARE + "AseLiteTest" + Path.GetRandomFileName().Replace(".", "");
        string id = clave.Substring(Setup.REGPATH_SOFTWARE.Length);
        using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(clave))
        {
            rk.SetValue(Setup.REGVAL_WORKPATH, " /ruta/app ");
        }
        // The returned path is trimmed, and once the key is gone the method gives an empty string,
        // not null.
        Assert.Equal("/ruta/app", WindowsRegistry.GetApplicationPath(id));
        Registry.LocalMachine.DeleteSubKeyTree(clave);
        Assert.Equal(string.Empty, WindowsRegistry.GetApplicationPath(id));

        // Records whether the shell folders key already existed, so the test only deletes a key it
        // created itself.
        bool existia = Registry.LocalMachine.OpenSubKey(Setup.REGPATH_SHELLFOLDERS) != null;
        using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(Setup.REGPATH_SHELLFOLDERS))
        {
            rk.SetValue("Common Desktop", "/escritorio ");
            Assert.Equal("/escritorio", WindowsRegistry.GetCommonDesktopFolder());
            rk.DeleteValue("Common Desktop");
        }
        if (!existia)
        {
            Registry.LocalMachine.DeleteSubKeyTree(Setup.REGPATH_SHELLFOLDERS);
        }
    }

    [Fact]
    public void ArchivaYEliminaElZip()
    {
        string instalacion = CarpetaTemporal();
        string zip = Path.Combine(instalacion, "a.zip");
        // Archiving moves the zip into the BACKUP_PATH_NAME subfolder, a second archive under the
        // same name replaces the earlier copy, and archiving fails once no zip is left.
        string archivado = Path.Combine(instalacion, Setup.BACKUP_PATH_NAME, "a.zip");
        File.WriteAllText(zip, "uno");
        Assert.True(Setup.ArchivarZip(instalacion, "a.zip"));
        File.WriteAllText(zip, "dos");
        Assert.True(Setup.ArchivarZip(instalacion, "a.zip"));
        Assert.False(File.Exists(zip));
        Assert.Equal("dos", File.ReadAllText(archivado));
        Assert.False(Setup.ArchivarZip(instalacion, "a.zip"));

        File.WriteAllText(zip, "tres");
        Assert.True(Setup.EliminarZip(instalacion, "a.zip"));
        Assert.False(File.Exists(zip));
        // A directory with the zip's name cannot be deleted as a file, so EliminarZip returns
        // false.
        Directory.CreateDirectory(zip);
        Assert.False(Setup.EliminarZip(instalacion, "a.zip"));
    }
}
