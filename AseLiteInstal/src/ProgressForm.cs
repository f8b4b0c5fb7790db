/*
 * Shows the installer's progress window: on its first activation it runs the whole installation
 * synchronously on the UI thread, then closes. Installer reports through progressCallback, which
 * keeps the previous label text when the message is null, clamps the value into 0–100 and pumps
 * messages with DoEvents so the window repaints during the blocking run.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


/// <summary>
/// GUI de la ventana de progreso
/// </summary>
public sealed class ProgressForm : Form
{
	public delegate void ProgressCallback(int valor, string msg);

	string[] m_args;

	bool m_TaskIsAlreadyLaunched;

	/// <summary>
	/// SetProgressBar is static and reaches the controls through this field, so updates go to the
	/// most recently constructed form.
	/// </summary>
	static ProgressForm m_this;

	public ProgressCallback progressCallback;

	private IContainer components;

	private Label labelMensaje;

	private ProgressBar progressBar;

	public ProgressForm(string[] args)
	{
		InitializeComponent();

		m_this = this;
		progressCallback = new ProgressCallback(SetProgressBar);
		m_args = args;
		m_this.progressBar.Value = 0;
		m_this.progressBar.Minimum = 0;
		m_this.progressBar.Maximum = 100;
		m_TaskIsAlreadyLaunched = false;
		Visible = false;
	}

	private void ActivatedForm(object sender, EventArgs e)
	{
		// Activated can fire again while DoEvents runs or when focus returns; the flag keeps
		// Installer.Run from starting twice.
		if (!m_TaskIsAlreadyLaunched)
		{
			m_TaskIsAlreadyLaunched = true;
			Installer.Run(m_args, this);
			Close();
		}
	}
	private static void SetProgressBar(int valor, string msg)
	{
		if (msg != null)
		{
			m_this.labelMensaje.Text = msg;
		}
		if (valor < m_this.progressBar.Minimum)
		{
			valor = m_this.progressBar.Minimum;
		}
		if (valor > m_this.progressBar.Maximum)
		{
			valor = m_this.progressBar.Maximum;
		}

		m_this.progressBar.Value = valor;

		m_this.Visible = true;

		m_this.Refresh();
		Application.DoEvents();
		System.Threading.Thread.Sleep(200);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		ComponentResourceManager resources = new ComponentResourceManager(typeof(ProgressForm));
		labelMensaje = new Label();
		progressBar = new ProgressBar();
		SuspendLayout();
		//
		// labelMensaje
		//
		labelMensaje.AutoSize = true;
		labelMensaje.Location = new Point(13, 13);
		labelMensaje.Name = "labelMensaje";
		labelMensaje.Size = new Size(123, 13);
		labelMensaje.TabIndex = 0;
		labelMensaje.Text = "";
		//
		// progressBar
		//
		progressBar.Location = new Point(16, 30);
		progressBar.Name = "progressBar";
		progressBar.Size = new Size(496, 23);
		progressBar.TabIndex = 1;
		//
		// ProgressForm
		//
		AutoScaleDimensions = new SizeF(6F, 13F);
		AutoScaleMode = AutoScaleMode.Font;
		ClientSize = new Size(524, 71);
		ControlBox = false;
		Controls.Add(progressBar);
		Controls.Add(labelMensaje);
		FormBorderStyle = FormBorderStyle.FixedToolWindow;
		Icon = (Icon)resources.GetObject("$this.Icon");
		MaximizeBox = false;
		MinimizeBox = false;
		Name = "ProgressForm";
		StartPosition = FormStartPosition.CenterScreen;
		Text = "";
		Activated += new EventHandler(ActivatedForm);
		ResumeLayout(false);
		PerformLayout();
	}
}
