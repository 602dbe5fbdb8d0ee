/*
 * Runs MainForm with visual styles as the application's main window.
 */
using System;
using System.Windows.Forms;

namespace HostDotNETManager
{
	internal class Program
	{
		[STAThread]
		static void Main() {

			Application.EnableVisualStyles();
			Application.Run(new MainForm());
		}
	}
}
