/// <summary>
/// Program entry point: Main passes the command-line arguments unchanged to UpdateRunner.Run.
/// </summary>
internal sealed class Launcher
{
    public Launcher()
    {
    }

    private static void Main(string[] args)
    {
        UpdateRunner.Run(args);
    }
}
