using System;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Looks messages up in the resources named by a base name, in the first loaded assembly
	/// that holds them. A name with no resource text is returned unchanged.
	/// </summary>
	internal sealed class LogWriter
	{
		private readonly ResourceManager _resources;

		public LogWriter(string baseName)
		{
			Assembly asm = FindAssembly(baseName + ".resources");
			if (asm != null)
				_resources = new ResourceManager(baseName, asm);
		}

		private static Assembly FindAssembly(string resourceName)
		{
			if (HasResource(typeof(LogWriter).Assembly, resourceName))
				return typeof(LogWriter).Assembly;
			foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (HasResource(asm, resourceName))
					return asm;
			}
			return null;
		}

		private static bool HasResource(Assembly asm, string resourceName)
		{
			if (asm.IsDynamic)
				return false;
			foreach (string name in asm.GetManifestResourceNames())
			{
				if (name == resourceName)
					return true;
			}
			return false;
		}

		/// <summary>
		/// The text stored under name, formatted with args when format is set; the name itself
		/// when there is no text for it.
		/// </summary>
		public string GetString(string name, bool format, object[] args)
		{
			string text = null;
			if (_resources != null && name != null)
				text = _resources.GetString(name, CultureInfo.CurrentUICulture);
			if (text == null)
				return name;
			if (format && args != null && args.Length > 0)
				text = string.Format(CultureInfo.CurrentCulture, text, args);
			return text;
		}

		/// <summary>
		/// The message args describe: the first is the name of the text, the rest its arguments.
		/// </summary>
		private string GetMessage(bool format, object[] args)
		{
			if (args == null || args.Length == 0)
				return null;
			object[] rest = new object[args.Length - 1];
			Array.Copy(args, 1, rest, 0, rest.Length);
			return GetString(Convert.ToString(args[0], CultureInfo.InvariantCulture), format, rest);
		}

		/// <summary>
		/// Writes the message to the trace listeners under the source, and shows it in a message
		/// box when asked to and the process is interactive.
		/// </summary>
		public void Trace(object src, bool format, bool showWindow, object[] args)
		{
			string message = GetMessage(format, args);
			if (message == null)
				return;
			System.Diagnostics.Trace.WriteLine(message, src == null ? null : src.ToString());
			if (showWindow && Environment.UserInteractive)
				MessageBox.Show(message);
		}

		/// <summary>
		/// Shows the message in a label at the top of parent. With an enabler, the other controls
		/// of parent are disabled and the label is a link that removes it and enables them again.
		/// </summary>
		public void AddErrorControls(Control parent, bool format, bool createEnabler, object[] args)
		{
			ArgumentGuard.NotNull(parent, "parent");
			Label label = createEnabler ? new LinkLabel() : new Label();
			label.AutoSize = true;
			label.Dock = DockStyle.Top;
			label.ForeColor = Color.Red;
			label.Text = GetMessage(format, args);
			if (createEnabler)
			{
				Control[] disabled = new Control[parent.Controls.Count];
				parent.Controls.CopyTo(disabled, 0);
				foreach (Control control in disabled)
					control.Enabled = false;
				((LinkLabel)label).LinkClicked += delegate
				{
					parent.Controls.Remove(label);
					label.Dispose();
					foreach (Control control in disabled)
						control.Enabled = true;
				};
			}
			parent.Controls.Add(label);
		}
	}
}
