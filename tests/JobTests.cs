/*
 * Exercises each job of the settings editor end to end on fresh copies of the shipped files.
 * Opening shows tabs and stored values, edits are checked as they are typed, and help and browse
 * buttons open dialogs. OK writes settings.ini back and may restart a running iContact, and Cancel
 * asks before dropping changes. Each test drives the real form through the EditorTest helpers and
 * answers modal dialogs from a Dialogs queue, so dialogs.seen lists the dialogs in the order they
 * appeared.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace iContactCfg.Tests
{
	/// <summary>One test for each job of the settings editor, on the shipped data files.</summary>
	public class JobTests: EditorTest
	{
		[Fact]
		public void OpenShowsTabsAndValues()
		{
			MainForm form = Open();
			string tabs = "";
			foreach(TabPage page in Tabs(form).TabPages) tabs += page.Text+"|";
			// Each caption is followed by a bar, so four tabs give four bars.
			Assert.Equal("General|Display|Sounds|?|", tabs);
			Assert.Equal("Settings", form.Text);
			Assert.Equal("Pocket User", After<TextBox>(form, "Owner name").Text);
			Assert.Equal("english", After<ComboBox>(form, "Language").Text);
			// Sort by is checked by index rather than text: the stored SortOrder=1 selects the
			// second item.
			Assert.Equal(1, After<ComboBox>(form, "Sort by").SelectedIndex);
			Assert.Equal("9", After<TextBox>(form, "Font size").Text);
			Assert.True(After<CheckBox>(form, "Show photos").Checked);
			Assert.Equal(@"\Windows\ring.wav", After<TextBox>(form, "Ring tone").Text);
			TabPage about = Tabs(form).TabPages[3];
			Assert.Equal("About:", about.Controls[0].Text);
			Assert.Equal("v7.0.6, (c) Example Software", about.Controls[1].Text);
		}

		[Fact]
		public void LanguageChosenTakesEffectOnNextOpen()
		{
			MainForm form = Open();
			After<ComboBox>(form, "Language").SelectedItem = "german";
			// OK saves and closes; the new language only shows on the form built by the next Open.
			ClickMenu(form, "OK");
			form = Open();
			Assert.Equal("Einstellungen", form.Text);
			Assert.Equal("Speichern", form.Menu.MenuItems[0].Text);
			Assert.Equal("Abbrechen", form.Menu.MenuItems[1].Text);
			Assert.Equal("Anzeige", Tabs(form).TabPages[1].Text);
			Assert.Equal("Vorname", After<ComboBox>(form, "Sortieren nach").Items[0]);
			// The two OKs answer the help box opened by the Besitzer button and the error box
			// raised when the font size is set to x; both texts are in German.
			using(Dialogs dialogs = new Dialogs(DialogResult.OK, DialogResult.OK))
			{
				Click(After<Button>(form, "Besitzer"));
				After<TextBox>(form, "Schriftgröße").Text = "x";
				Assert.Equal(new object[] {"Beschreibung: Ihr Name, im Titel der Kontaktliste.", "Falscher Wert: Zahl erforderlich."}, dialogs.seen.ToArray());
			}
		}

		[Fact]
		public void MissingFieldTakesDefaultAndIsSavedUnderMain()
		{
			// Each removed line takes its newline with it, so the four keys vanish from
			// settings.ini entirely.
			foreach(string line in new string[] {"Language=english\n", "SortOrder=1\n", "FontSize=9\n", "ShowPhotos=1\n"}) Replace("settings.ini", line, "");
			MainForm form = Open();
			Assert.Equal("english", After<ComboBox>(form, "Language").SelectedItem);
			// With SortOrder gone, the combo box falls back to its first item, index 0.
			Assert.Equal(0, After<ComboBox>(form, "Sort by").SelectedIndex);
			Assert.Equal("9", After<TextBox>(form, "Font size").Text);
			Assert.True(After<CheckBox>(form, "Show photos").Checked);
			ClickMenu(form, "OK");
			// The four keys are written after the last existing line, RingTone, each as Key=value
			// followed by a blank line.
			Assert.EndsWith("RingTone=\\Windows\\ring.wav\n\nLanguage=english\n\nSortOrder=0\n\nFontSize=9\n\nShowPhotos=1\n\n", File.ReadAllText(Data("settings.ini")));
		}

		[Fact]
		public void IntFieldChecksNumberAndRange()
		{
			MainForm form = Open();
			TextBox fontSize = After<TextBox>(form, "Font size");
			using(Dialogs dialogs = new Dialogs(DialogResult.OK, DialogResult.OK, DialogResult.OK))
			{
				// Each assignment is checked at once. 1x is not a number, the empty text raises
				// nothing, and 6 and 20 pass because the range is inclusive. 21 and 5 each give a
				// range message, so there are three boxes in all.
				foreach(string text in new string[] {"1x", "", "6", "20", "21", "5"}) fontSize.Text = text;
				Assert.Equal(new object[] {"Wrong Value: Numeric value required.", "Wrong Range: Range should be between 6 and 20.", "Wrong Range: Range should be between 6 and 20."}, dialogs.seen.ToArray());
			}
		}

		[Fact]
		public void HelpButtonShowsHelpText()
		{
			MainForm form = Open();
			using(Dialogs dialogs = new Dialogs(DialogResult.OK))
			{
				// The button in the Sort by row opens its description as a message box captioned
				// Description.
				Click(After<Button>(form, "Sort by"));
				Assert.Equal(new object[] {"Description: The order of the contact list."}, dialogs.seen.ToArray());
			}
		}

		[Fact]
		public void BrowsePutsChosenFileInBox()
		{
			string tone = Path.Combine(Path.GetTempPath(), "tone.wav");
			File.WriteAllText(tone, "");
			MainForm form = Open();
			// After matches the row by the box's current text, then takes the next button in that
			// row.
			Button browse = After<Button>(form, @"\Windows\ring.wav");
			// The string answer is typed into the file dialog and opened, so the chosen path
			// should land in the Ring tone box.
			using(Dialogs dialogs = new Dialogs(tone))
			{
				Click(browse);
				// The file dialog is recorded by its combo box texts, and these must include the
				// Sound files filter.
				Assert.Contains("|Sound files|", (string)dialogs.seen[0]);
			}
			Assert.Equal(tone, After<TextBox>(form, "Ring tone").Text);
			// A cancelled dialog leaves the box as it was.
			using(Dialogs dialogs = new Dialogs(DialogResult.Cancel))
			{
				Click(browse);
				Assert.Single(dialogs.seen);
			}
			Assert.Equal(tone, After<TextBox>(form, "Ring tone").Text);
		}

		[Fact]
		public void OkSavesControlsKeepingSectionAndComments()
		{
			// A key is matched to its field in any letter case, and a key with no field is kept.
			Replace("settings.ini", "FontSize=9", "fontsize=9");
			File.AppendAllText(Data("settings.ini"), "Extra=kept\n\n");
			// The expected file is this text with only the six values swapped, so section lines,
			// comments, key case and order must stay put.
			string before = File.ReadAllText(Data("settings.ini"));
			MainForm form = Open();
			// A value containing = is written as is and read back whole when the form is opened
			// again.
			After<TextBox>(form, "Owner name").Text = "Anna=B";
			After<ComboBox>(form, "Language").SelectedItem = "german";
			After<ComboBox>(form, "Sort by").SelectedIndex = 2;
			After<TextBox>(form, "Font size").Text = "12";
			After<CheckBox>(form, "Show photos").Checked = false;
			After<TextBox>(form, "Ring tone").Text = @"\Storage Card\tone.wav";
			using(Dialogs dialogs = new Dialogs())
			{
				ClickMenu(form, "OK");
				// With no iContact running, OK asks nothing before closing.
				Assert.Empty(dialogs.seen);
			}
			Assert.True(form.IsDisposed);
			Assert.Equal(before
				.Replace("Pocket User", "Anna=B").Replace("=english", "=german").Replace("SortOrder=1", "SortOrder=2")
				.Replace("fontsize=9", "fontsize=12").Replace("ShowPhotos=1", "ShowPhotos=0").Replace(@"\Windows\ring.wav", @"\Storage Card\tone.wav"),
				File.ReadAllText(Data("settings.ini")));
			// Reopening shows the German label Besitzer, so the saved language and owner are both
			// read back.
			Assert.Equal("Anna=B", After<TextBox>(Open(), "Besitzer").Text);
		}

		[Fact]
		public void SaveRestartsRunningApplicationWhenAsked()
		{
			// The test runs twice: No keeps the first instance, and Yes replaces it with a new
			// one.
			foreach(DialogResult answer in new DialogResult[] {DialogResult.No, DialogResult.Yes})
			{
				Process running = Process.Start(Data("iContact.exe"));
				int found = 0;
				// Polls up to 100 times, 50 ms apart (about five seconds), until FindWindow's
				// result equals the started process's Id.
				for(int i=0; i<100 && found != running.Id; ++i, System.Threading.Thread.Sleep(50))
				{
					found = FieldsFactory.FindWindow("iContact", null).ToInt32();
				}
				try
				{
					MainForm form = Open();
					using(Dialogs dialogs = new Dialogs(answer))
					{
						ClickMenu(form, "OK");
						Assert.Equal(new object[] {"Saved: Restart iContact?"}, dialogs.seen.ToArray());
					}
					// After Yes the old instance must end within five seconds; after No it must
					// still be running.
					Assert.Equal(answer == DialogResult.Yes, running.WaitForExit(5000));
					found = FieldsFactory.FindWindow("iContact", null).ToInt32();
					Assert.NotEqual(0, found);
					// A window is found either way, but it is the original one only when the
					// answer was No.
					Assert.Equal(answer == DialogResult.No, found == running.Id);
				}
				finally
				{
					// No instance is left to ask the other tests' saves about a restart.
					while((found = FieldsFactory.FindWindow("iContact", null).ToInt32()) != 0) Process.GetProcessById(found).Kill();
				}
			}
		}

		[Fact]
		public void LeavingWithChangesAsksToSave()
		{
			// No discards the change, and Yes writes it before the form closes.
			foreach(DialogResult answer in new DialogResult[] {DialogResult.No, DialogResult.Yes})
			{
				MainForm form = Open();
				After<TextBox>(form, "Owner name").Text = "Anna";
				using(Dialogs dialogs = new Dialogs(answer))
				{
					ClickMenu(form, "Cancel");
					Assert.Equal(new object[] {"Exit: Save changes before exit?"}, dialogs.seen.ToArray());
				}
				Assert.Equal(answer == DialogResult.Yes, File.ReadAllText(Data("settings.ini")).Contains("Owner=Anna"));
			}
		}

		[Fact]
		public void BadDataIsReportedAndProgramDoesNotOpen()
		{
			File.Delete(Data("settings.ini"));
			// The OK answers the box that Main shows for the constructor's exception; its caption
			// is empty, hence the leading colon.
			using(Dialogs dialogs = new Dialogs(DialogResult.OK))
			{
				MainForm.Main();
				Assert.Equal(": Unable to open "+programPath+@"\settings.ini", Assert.Single(dialogs.seen));
			}
			// Main returns before Application.Run, so no form stays open.
			Assert.Empty(Application.OpenForms);
		}
	}
}
