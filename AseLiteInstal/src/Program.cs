using System;
using System.Windows.Forms;
using System.Security.Principal;

static class Program
{
	/// <summary>
	/// Punto de entrada principal para la aplicación.
	/// </summary>
	[STAThread]
	static void Main(string[] args)
	{
		//Comprobamos si este instalador se está ejecutando como administrador: si es así seguimos con la ejecución.
		WindowsPrincipal principal_usuario = new WindowsPrincipal(WindowsIdentity.GetCurrent());
		// Without administrator rights the program exits before any window, lock or log is
		// created.
		if (!principal_usuario.IsInRole(WindowsBuiltInRole.Administrator))
		{
			//No estamos ejecutando como administrador: mensaje de error y salimos directamente
			MessageBox.Show(Resources.sin_privilegio_administrador, Resources.error,
								MessageBoxButtons.OK, MessageBoxIcon.Error);
			return;
		}
		
		//Preparativos
		Application.EnableVisualStyles();
		// This must be called before any window is created.
		Application.SetCompatibleTextRenderingDefault(false);

		//Creamos la aplicación y empezamos la ejecución
		Application.Run(new ProgressForm(args));
	}
}
