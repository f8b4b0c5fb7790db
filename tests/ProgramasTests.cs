using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using AseLiteInstalUtils;
using Xunit;

public class ProgramasTests
{
    // el log y el bloqueo quedan junto a la librería, en la carpeta de los tests (sin letra de unidad)
    private static readonly string carpeta = Path.GetDirectoryName(typeof(Log).Assembly.Location);

    [Fact]
    public void InstaladorSinLetraDeUnidadGrabaElLogYLiberaElBloqueo()
    {
        string log = Path.Combine(carpeta, "AseLiteInstal.log");
        string lugarUnidad = new ResourceManager("Resources", typeof(Installer).Assembly).GetString("LugarUnidad");
        File.Delete(log);

        EjecutarInstalador();

        Assert.Contains(lugarUnidad, File.ReadAllText(log));
        Assert.True(ConcurrencyManager.ActivarBloqueoConcurrencia());
        Assert.True(ConcurrencyManager.LiberarBloqueoConcurrencia());

        // con /nsl no se graba el log
        File.Delete(log);
        EjecutarInstalador("/NSL");
        Assert.False(File.Exists(log));
    }

    private static void EjecutarInstalador(params string[] args)
    {
        // como Program.Main: la ventana lanza Installer.Run al activarse y se cierra al terminar
        Application.Run(new ProgressForm(args));
    }

    [Fact]
    public void ActualizadorGrabaElLogYLiberaElBloqueo()
    {
        foreach (string f in LogsActualizador())
        {
            File.Delete(f);
        }

        Assert.Equal(0, EjecutarActualizador());
        Assert.Equal(0, EjecutarActualizador());

        // cada ejecución abre y cierra el log con una línea de '=': la segunda también tuvo el bloqueo
        string log = Assert.Single(LogsActualizador());
        Assert.Equal(4, File.ReadAllLines(log).Count(l => l == new string('=', 80)));
    }

    private static string[] LogsActualizador()
    {
        string[] propios = { ".exe", ".config", ".pdb" };
        return Directory.GetFiles(carpeta, "AseLiteUpdate*").Where(f => !propios.Contains(Path.GetExtension(f))).ToArray();
    }

    private static int EjecutarActualizador()
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "AseLiteUpdate.exe");
        psi.WorkingDirectory = carpeta;
        psi.UseShellExecute = false;
        using (Process p = Process.Start(psi))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
