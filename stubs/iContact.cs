// Stand-in for the application that the settings editor restarts after a save (iContact.exe):
// one window titled with the class name that the editor looks for, open until it is closed or
// ended. Nothing more.
using System;
using System.Windows.Forms;

internal class iContact
{
	[STAThread]
	private static void Main()
	{
		Form form = new Form();
		form.Text = "iContact";
		Application.Run(form);
	}
}
