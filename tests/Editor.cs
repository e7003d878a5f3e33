using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iContactCfg.Tests
{
	/// <summary>
	/// Each test starts on a fresh copy of the shipped data files, laid next to the editor where
	/// it reads them, and ends with every form it opened disposed.
	/// </summary>
	public abstract class EditorTest: IDisposable
	{
		protected static readonly string programPath = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);

		protected EditorTest()
		{
			string shipped = Path.Combine(programPath, "shipped");
			File.Delete(Data("cfg.dat"));
			File.Delete(Data("settings.ini"));
			if(Directory.Exists(Data("Lang"))) Directory.Delete(Data("Lang"), true);
			Directory.CreateDirectory(Data("Lang"));
			foreach(string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
			{
				File.Copy(file, programPath+file.Substring(shipped.Length));
			}
		}

		public void Dispose()
		{
			for(int i=Application.OpenForms.Count-1; i>=0; --i)
			{
				Application.OpenForms[i].Dispose();
			}
		}

		protected static string Data(string name)
		{
			return Path.Combine(programPath, name);
		}

		protected static void Replace(string name, string oldText, string newText)
		{
			string text = File.ReadAllText(Data(name));
			Assert.Contains(oldText, text);
			File.WriteAllText(Data(name), text.Replace(oldText, newText));
		}

		internal static MainForm Open()
		{
			MainForm form = new MainForm();
			form.Show();
			return form;
		}

		/// <summary>
		/// The first control of type T in the row that starts with the label or checkbox showing
		/// text; null when the row has none before the next label.
		/// </summary>
		protected static T After<T>(Form form, string text) where T: Control
		{
			foreach(TabPage page in Tabs(form).TabPages)
			{
				for(int i=0; i<page.Controls.Count; ++i)
				{
					if(page.Controls[i].Text != text) continue;
					if(page.Controls[i] is T) return (T)page.Controls[i];
					for(++i; i<page.Controls.Count && !(page.Controls[i] is Label); ++i)
					{
						if(page.Controls[i] is T) return (T)page.Controls[i];
					}
					return null;
				}
			}
			throw new Exception("No row "+text);
		}

		protected static TabControl Tabs(Form form)
		{
			return (TabControl)form.Controls[0];
		}

		protected static void Click(Button button)
		{
			Tabs(button.FindForm()).SelectedTab = (TabPage)button.Parent;
			button.PerformClick();
		}

		protected static void ClickMenu(Form form, string text)
		{
			foreach(MenuItem item in form.Menu.MenuItems)
			{
				if(item.Text == text)
				{
					item.PerformClick();
					return;
				}
			}
			throw new Exception("No menu item "+text);
		}
	}

	/// <summary>
	/// Answers the modal dialogs that open while it lives, as a user would: a WinForms timer on
	/// the test's thread notes each message box as "caption: text" and closes it with the next
	/// answer; a file dialog is noted by its combo boxes' texts, and a path given as the answer is
	/// typed in and opened. With no answer left, a dialog is cancelled, so no test hangs.
	/// </summary>
	internal class Dialogs: IDisposable
	{
		public ArrayList seen = new ArrayList();
		private Queue answers;
		private Timer timer = new Timer();

		public Dialogs(params object[] answers)
		{
			this.answers = new Queue(answers);
			timer.Interval = 50;
			timer.Tick += new EventHandler(Timer_Tick);
			timer.Start();
		}

		public void Dispose()
		{
			timer.Dispose();
		}

		private void Timer_Tick(object sender, EventArgs e)
		{
			foreach(Form dialog in Application.OpenForms)
			{
				if(!dialog.Modal) continue;
				object answer = answers.Count > 0? answers.Dequeue(): DialogResult.Cancel;
				FieldInfo message = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance|BindingFlags.NonPublic);
				if(message != null)
				{
					seen.Add(dialog.Text+": "+message.GetValue(dialog));
					dialog.DialogResult = (DialogResult)answer;
					return;
				}
				ArrayList controls = new ArrayList();
				Collect(dialog, controls);
				string texts = "|";
				foreach(Control control in controls) if(control is ComboBox) texts += control.Text+"|";
				seen.Add(texts);
				if(answer is string)
				{
					// The path is typed into the file name box, which has the focus, and opened.
					dialog.ActiveControl.Text = (string)answer;
					foreach(Control control in controls) if(control is Button && control.Text == "Open") ((Button)control).PerformClick();
				}
				else dialog.DialogResult = DialogResult.Cancel;
				return;
			}
		}

		private static void Collect(Control parent, ArrayList controls)
		{
			foreach(Control control in parent.Controls)
			{
				controls.Add(control);
				Collect(control, controls);
			}
		}
	}
}
