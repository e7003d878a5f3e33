/*
 * Checks the rules behind the jobs. A language with no file falls back to english, a field with no
 * help text gets no help button, and leaving unchanged asks nothing. Bad or missing data makes the
 * MainForm constructor throw an Exception naming the file and, for bad lines, the line.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace iContactCfg.Tests
{
	/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
	public class RuleTests: EditorTest
	{
		[Fact]
		public void MissingLanguageFileFallsBackToEnglish()
		{
			Replace("settings.ini", "Language=english", "Language=french");
			MainForm form = Open();
			using(Dialogs dialogs = new Dialogs(DialogResult.OK))
			{
				Click(After<Button>(form, "Owner name"));
				Assert.Equal("Description: Your name, shown in the contact list's title.", Assert.Single(dialogs.seen));
			}
		}

		[Fact]
		public void FieldWithoutHelpTextHasNoHelpButton()
		{
			// Renaming the key leaves Owner with no help text, so its row ends at the next label
			// without a button and After returns null.
			Replace(@"Lang/english.clng", "Owner_Help=", "Other_Help=");
			MainForm form = Open();
			Assert.Null(After<Button>(form, "Owner name"));
			Assert.NotNull(After<Button>(form, "Language"));
		}

		[Fact]
		public void LeavingWithoutChangesAsksNothing()
		{
			MainForm form = Open();
			using(Dialogs dialogs = new Dialogs())
			{
				ClickMenu(form, "Cancel");
				Assert.Empty(dialogs.seen);
			}
			Assert.True(form.IsDisposed);
		}

		[Theory]
		[InlineData("cfg.dat", null, null, @"Unable to open {0}\cfg.dat")]
		[InlineData(@"Lang/english.clng", null, null, @"Unable to open {0}\Lang\english.clng")]
		[InlineData("settings.ini", "FontSize=9", "FontSize 9", "Error reading the settings.ini at line 10: FontSize 9")]
		[InlineData(@"Lang/english.clng", "Owner_Help=", "Owner_Help ", @"Error reading the {0}\Lang\english.clng at line 2: Owner_Help Your name, shown in the contact list's title.")]
		[InlineData("cfg.dat", "Field=Text", "Field=Txt", "Unknown type in cfg.dat at line 43: 0")]
		[InlineData("cfg.dat", "Min=6", "Min=six", "Error value for Min in cfg.dat at line 68: six")]
		[InlineData("cfg.dat", "Default=9", "Dflt=9", "Error reading the cfg.dat at line 70: Dflt=9")]
		public void BadDataStopsTheLoadWithFileAndLine(string file, string oldText, string newText, string message)
		{
			// A null oldText means the file is deleted instead of edited. {0} in the message
			// stands for the program folder, which appears only where a message shows a full path.
			if(oldText != null) Replace(file, oldText, newText);
			else File.Delete(Data(file));
			Exception ex = Assert.Throws<Exception>(delegate { new MainForm(); });
			Assert.Equal(String.Format(message, programPath), ex.Message);
		}
	}
}
