using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace iContactCfg
{
	/// <summary>
	/// The settings editor's form. FieldsFactory fills it with the tabs and controls of cfg.dat;
	/// the menu's OK saves and closes, Cancel closes.
	/// </summary>
	internal class MainForm: Form
	{
		private FieldsFactory fieldsFactory;

		public MainForm()
		{
			// The device's screen size. FieldsFactory reads the width once to lay out its rows,
			// and renames the OK and Cancel items through the menu, so both are set before it.
			this.Width = 240;
			this.Height = 320;
			this.Menu = new MainMenu();
			this.Menu.MenuItems.Add(new MenuItem("OK", new EventHandler(OkItem_Click)));
			this.Menu.MenuItems.Add(new MenuItem("Cancel", new EventHandler(CancelItem_Click)));
			fieldsFactory = new FieldsFactory(this);
		}

		private void OkItem_Click(object sender, EventArgs e)
		{
			fieldsFactory.SaveSettings();
			Close();
		}

		private void CancelItem_Click(object sender, EventArgs e)
		{
			Close();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			if(fieldsFactory.HasConfigChanged())
			{
				fieldsFactory.OnClosing();
			}
			base.OnClosing(e);
		}

		[STAThread]
		internal static void Main()
		{
			MainForm form = null;
			try
			{
				form = new MainForm();
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
				return;
			}
			Application.Run(form);
		}
	}
}
