/*
 * Builds a settings editor at run time from three text files kept next to the executable. It reads
 * the key/value settings file, loads a translation table chosen by the "language" setting, and
 * then reads a field-description file record by record, creating a labelled control on a tab page
 * for each field. Setting names link the three parts: controls are filled from the settings list,
 * and when the user saves, control values are read back into that list and the settings file is
 * rewritten. Special records only relabel the form, its menu or its message texts. The constructor
 * runs all loading in a fixed order, because translation needs the settings and control creation
 * needs both.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;

namespace iContactCfg
{
	/// <summary>
	/// Holds the loaded settings, translations and created controls in three lists that are
	/// searched linearly by name, without regard to case.
	/// </summary>
	internal class FieldsFactory
	{
		/// <summary>
		/// Started again from the program folder after a save, if the user agrees to a restart.
		/// </summary>
		private const string iContactExe = "iContact.exe";
		private const string iniFile = "settings.ini";
		private const string cfgFile = "cfg.dat";
		private const string lngPrefix = "Lang\\";
		private const string lngExt = ".clng";
		/// <summary>
		/// Standard window message that asks a window to close.
		/// </summary>
		private const int WM_CLOSE = 0x0010;
		/// <summary>
		/// These message texts are static, so special records in the field-description file replace
		/// them for every instance, and the change lasts for the life of the process.
		/// </summary>
		private static string msgHelpHdr = "Description";
		private static string msgWrongInt = "Numeric value required.";
		private static string msgWrongIntHdr = "Wrong Value";
		private static string msgWrongIntRange = "Range should be between {0} and {1}.";
		private static string msgWrongIntRangeHdr = "Wrong Range";
		private static string msgSaveOnExit = "Save changes before exit?";
		private static string msgSaveOnExitHdr = "Exit";
		private static string msgRestartContacts = "Restart iContact?";
		private static string msgRestartContactsHdr = "Saved";
		private static string msgAbout = "About:";
		private const string msgVersion = "v7.0.6, (c) Example Software";

		private Form form;
		private string programPath;
		/// <summary>
		/// Settings in file order, each with its section and the comment lines read before it;
		/// entries for names missing from the file are appended at the end.
		/// </summary>
		private System.Collections.ArrayList settingsMap;
		/// <summary>
		/// Translation pairs from the language file; Localize returns the first entry whose key
		/// matches.
		/// </summary>
		private System.Collections.ArrayList languageMap;
		/// <summary>
		/// One entry per control that was created, including section labels and the two labels on
		/// the about page.
		/// </summary>
		private System.Collections.ArrayList controlMap;
		/// <summary>
		/// Section of the line being parsed while reading, and of the last header written while
		/// saving.
		/// </summary>
		private string currentSection;

		private const int nMarginTop = 5;
		/// <summary>
		/// Layout sizes are static but computed from the form of the latest instance, so a new
		/// instance changes them for all instances.
		/// </summary>
		private static int nMarginRight;
		private const int nMarginLeft = 2;
		private const int nItemSpacing = 3;
		private static int nMinLabelWidth;
		private static int nMaxLabelWidth;
		private static int nHelpButtonWidth;

		/// <summary>
		/// The form must already have its final width, because all margins and column widths are
		/// derived from it here.
		/// </summary>
		public FieldsFactory(Form form)
		{
			this.form = form;
			// CodeBase is a URI ("file:///..."), so the directory name is taken from its local
			// path; every data file is then looked up next to the executable.
			programPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
			Graphics gr = this.form.CreateGraphics();
			// Example: if "?" measures 8 pixels wide, each help button is 20 pixels wide.
			nHelpButtonWidth = (int)gr.MeasureString("?", this.form.Font).Width+12;
			gr.Dispose();
			// On a 240-pixel form this gives 240/20+2 = 14 pixels of right margin, leaving
			// 240-2-14-20 = 204 pixels for the label column: 102 at least and 163 at most.
			nMarginRight = this.form.Width/20+nMarginLeft;
			int nLabelWidth = form.Width-nMarginLeft-nMarginRight-nHelpButtonWidth;
			nMinLabelWidth = nLabelWidth/2;
			nMaxLabelWidth = nLabelWidth*4/5;
			// Settings come first because the language file is chosen from them, and fields come
			// last because they need both labels and values.
			ReadSettings();
			ReadLanguage();
			CreateFields();
		}

		/// <summary>
		/// Window functions imported from the device's core system library, used to find and close
		/// the running application.
		/// </summary>
		[DllImport("coredll.dll")] 
		public static extern IntPtr FindWindow(String ClassName, String WindowName); 

		[DllImport("coredll.dll")] 
		public static extern Boolean DestroyWindow(IntPtr Window); 

		[DllImport("coredll.dll")] 
		public static extern IntPtr SendMessage(IntPtr Window, int Message, IntPtr wParam, IntPtr lParam); 
		
		~FieldsFactory()
		{
		}

		/// <summary>
		/// Compares each loaded setting with what its control now shows. A setting with no control
		/// reads back as its stored value, so it never counts as changed.
		/// </summary>
		public bool HasConfigChanged()
		{
			foreach(SettingsMapItem item in settingsMap)
			{
				if(GetGuiFieldValue(item.name, item.value).CompareTo(item.value) != 0) return true;
			}
			return false;
		}

		/// <summary>
		/// Overwrites the settings file with every loaded entry, including entries added for fields
		/// that were missing from it. Each entry's stored value is first updated from its control,
		/// so HasConfigChanged returns false right after a save.
		/// </summary>
		public void SaveSettings()
		{
			TextWriter sw = new StreamWriter(programPath+@"\"+iniFile);
			currentSection = "";
			foreach(SettingsMapItem item in settingsMap)
			{
				item.value = GetGuiFieldValue(item.name, item.value);
				// A section header is written only when the section differs from the previous
				// entry's. An entry appended under "main" after other sections therefore gets its
				// own "[main]" header at the end of the file.
				if(currentSection.CompareTo(item.section) != 0)
				{
					currentSection = item.section;
					sw.WriteLine("["+currentSection+"]");
				}
				// The comment lines that came before a pair in the file are written back before
				// it, so they survive a save.
				if(item.comments != null)
				{
					for(int i=0; i<item.comments.Count; ++i)
					{
						sw.WriteLine(item.comments[i]);
					}
				}
				sw.WriteLine(item.name+"="+item.value);
				// A blank line after every pair, so the rewritten file has a blank line between
				// entries whatever its original layout.
				sw.WriteLine("");
			}
			sw.Close();
			// The running application is found by its window class name. Its window is asked to
			// close, since a window of another process can't be destroyed from here, before a new
			// instance is started from the same folder.
			IntPtr iContactWnd = FindWindow("iContact", null);
			if(iContactWnd != IntPtr.Zero)
			{
				// The restart question comes up only when a window of that class is found.
				DialogResult result = MessageBox.Show(msgRestartContacts, msgRestartContactsHdr, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
				if(result == DialogResult.Yes)
				{
					SendMessage(iContactWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
					try
					{
						// The new instance is started right after the close message is sent,
						// without waiting for the old one to exit. Start errors are shown to the
						// user, not thrown.
						System.Diagnostics.Process.Start(programPath+@"\"+iContactExe, "");
					}
					catch(Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Asks whether to save on every exit, whether or not anything was changed.
		/// </summary>
		public void OnClosing()
		{
			DialogResult result = MessageBox.Show(msgSaveOnExit, msgSaveOnExitHdr, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
			if(result == DialogResult.Yes) {
				SaveSettings();
			}
		}

		/// <summary>
		/// Looks up a stored value without changing the list, returning "" when the name is absent.
		/// </summary>
		private string GetFieldValue(string fieldName)
		{
			string name = fieldName.ToLower();
			foreach(SettingsMapItem item in settingsMap)
			{
				if(item.name.ToLower().CompareTo(name) == 0)
				{
					return item.value;
				}
			}
			return "";
		}

		/// <summary>
		/// Same lookup, but a miss marks the field as new, so CreateFields applies its Default, and
		/// adds an empty setting under "main" for editable field types. Special and separator
		/// fields are never added to the settings.
		/// </summary>
		private string GetFieldValue(MyField field)
		{
			string name = field.name.ToLower();
			foreach(SettingsMapItem item in settingsMap)
			{
				if(item.name.ToLower().CompareTo(name) == 0)
				{
					return item.value;
				}
			}
			field.isNew = true;
			switch(field.type)
			{
				case MyFieldType.ftText:
				case MyFieldType.ftFileCombo:
				case MyFieldType.ftIntCombo:
				case MyFieldType.ftInt:
				case MyFieldType.ftCheckbox:
				case MyFieldType.ftFile:
					// A field with an empty name gets no setting entry, but it is still marked
					// new.
					if(field.name.Length > 0)
					{
						SettingsMapItem item = new SettingsMapItem();
						item.name = field.name;
						item.section = "main";
						item.value = "";
						settingsMap.Add(item);
						return item.value;
					}
					break;
			}
			return "";
		}

		/// <summary>
		/// Returns defValue when no key matches, so an incomplete language file falls back to the
		/// texts in the field-description file.
		/// </summary>
		private string Localize(string key, string defValue)
		{
			string k = key.ToLower();
			foreach(LanguageMapItem item in languageMap)
			{
				if(item.key.ToLower().CompareTo(k) == 0)
				{
					return item.value;
				}
			}
			return defValue;
		}

		/// <summary>
		/// Turns a control back into its stored form. Checkboxes give "1" or "0". Int combos give
		/// the selected index, which is -1 when nothing is selected. File combos give the name
		/// without its extension. Names match case-insensitively, as when the settings are read,
		/// and defValue is returned when no control holds a value for the name.
		/// </summary>
		private string GetGuiFieldValue(string fieldName, string defValue)
		{
			string name = fieldName.ToLower();
			foreach(ControlMapItem item in controlMap)
			{
				if(item.control != null && item.field != null && item.field.name.ToLower().CompareTo(name) == 0)
				{
					switch(item.field.type)
					{
						case MyFieldType.ftText:
							return item.control.Text;
						case MyFieldType.ftFileCombo:
							return ((ComboBox)item.control).SelectedItem == null? "": ((ComboBox)item.control).SelectedItem.ToString();
						case MyFieldType.ftIntCombo:
							return ((ComboBox)item.control).SelectedIndex.ToString();
						case MyFieldType.ftInt:
							return ((TextBox)item.control).Text;
						case MyFieldType.ftCheckbox:
							if(((CheckBox)item.control).Checked) return "1";
							else return "0";
						case MyFieldType.ftFile:
							return item.control.Text;
						case MyFieldType.ftSeparator:
							break;
					}
				}
			}
			return defValue;
		}

		/// <summary>
		/// Fails when the settings file is missing, so the editor cannot start without it.
		/// </summary>
		private void ReadSettings()
		{
			settingsMap = new System.Collections.ArrayList();
			TextReader settingsData = null;
			try
			{
				settingsData = new StreamReader(programPath+@"\"+iniFile);
			}
			catch(FileNotFoundException)
			{
				// Only a missing file is rewrapped with its path; other read errors pass through
				// unchanged.
				throw new Exception("Unable to open "+programPath+@"\"+iniFile);
			}
			int lineNo = 0;
			SettingsMapItem item = new SettingsMapItem();
			try
			{
				// One scratch item is filled by each call and copied into the list, so every
				// stored entry is a separate object.
				while(GetIniPair(item, settingsData, ref lineNo))
				{
					settingsMap.Add(new SettingsMapItem(item));
				}
			}
			finally
			{
				settingsData.Close();
			}
		}

		/// <summary>
		/// Reads until the next key/value pair and returns false at end of file. Section headers
		/// and comment lines along the way update currentSection and the comment list, so each pair
		/// takes the section of the last header read before it.
		/// </summary>
		private bool GetIniPair(SettingsMapItem item, TextReader data, ref int lineNo)
		{
			string line;
			// A fresh list on each call, so each pair keeps only the comments that come between it
			// and the previous pair.
			item.comments = new System.Collections.ArrayList();
			while((line = data.ReadLine()) != null)
			{
				++lineNo;
				if(line.Length > 0)
				{
					if(line.StartsWith("["))
					{
						// Drops the first and last characters: "[main]" gives "main", whatever the
						// last character is.
						currentSection = line.Substring(1, line.Length-2);
						continue;
					}
					if(line.StartsWith(@"//") || line.StartsWith(";"))
					{
						item.comments.Add(line);
						continue;
					}
					string[] pair = line.Split('=');
					// A non-empty line with no "=" stops the whole load with an exception that
					// includes the line number.
					if(pair.Length < 2)
					{
						throw new Exception("Error reading the "+iniFile+" at line "+lineNo+": "+line);
					}
					item.section = currentSection;
					item.name = pair[0];
					// The value is all that follows the first "=", so it may hold "=" itself.
					item.value = line.Substring(pair[0].Length+1);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The file name is built from the "language" setting, for example "french" gives
		/// Lang\french.clng under the program folder.
		/// </summary>
		private void ReadLanguage()
		{
			string language = GetFieldValue("language");
			if(language == "") language = "english";
			string lgFile = programPath+@"\"+lngPrefix+language+lngExt;
			TextReader lg = null;
			try
			{
				lg = new StreamReader(lgFile);
			}
			catch(FileNotFoundException)
			{
				// A missing language file falls back to english; only when the english file is
				// also missing does loading fail.
				language = "english";
				lgFile = programPath+@"\"+lngPrefix+language+lngExt;
				try
				{
					lg = new StreamReader(lgFile);
				}
				catch(FileNotFoundException)
				{
					throw new Exception("Unable to open "+lgFile);
				}
			}
			languageMap = new System.Collections.ArrayList();
			int lineNo = 0;
			LanguageMapItem item = new LanguageMapItem();
			while(GetLngPair(item, lg, lgFile, ref lineNo))
			{
				languageMap.Add(new LanguageMapItem(item));
			}
			lg.Close();
		}

		/// <summary>
		/// Like GetIniPair, but it ignores comments and has no sections. The value is the text
		/// between the first "=" and the next one.
		/// </summary>
		private bool GetLngPair(LanguageMapItem item, TextReader data, string fileName, ref int lineNo)
		{
			string line;
			while((line = data.ReadLine()) != null)
			{
				++lineNo;
				if(line.Length > 0)
				{
					if(line.StartsWith(@"//") || line.StartsWith(";"))
					{
						continue;
					}
					string[] pair = line.Split('=');
					if(pair.Length < 2)
					{
						throw new Exception("Error reading the "+fileName+" at line "+lineNo+": "+line);
					}
					item.key = pair[0];
					item.value = pair[1];
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The field-description file is a series of records. Each record is Field=type, Name=,
		/// Label=, then the keys its type needs (Length; Filter; Values; Min and Max), then an
		/// optional Default line. Each key must come in this order, or loading stops with an
		/// exception.
		/// </summary>
		private void CreateFields()
		{
			TextReader cfg = null;
			try
			{
				cfg = new StreamReader(programPath+@"\"+cfgFile);
			}
			catch(FileNotFoundException)
			{
				throw new Exception("Unable to open "+programPath+@"\"+cfgFile);
			}
			// The tab control fills the whole form, and every field goes on one of its pages.
			TabControl tabCtrl = new TabControl();
			tabCtrl.Width = form.Width;
			tabCtrl.Height = form.Height;
			form.Controls.Add(tabCtrl);
			TabPage currentPage = null;
			controlMap = new System.Collections.ArrayList();
			int lineNo = 0;
			MyFieldType fldType = MyFieldType.ftUnknown;
			int nTop = nMarginTop;
			// End of file at any required key ends the loop; a record cut short at its
			// type-specific key gets no control and is skipped.
			while(GetPair("Field", ref fldType, cfg, cfgFile, ref lineNo))
			{
				MyField field = null;
				switch(fldType)
				{
					case MyFieldType.ftSpecial:
						field = new MySpecialField();
						break;
					case MyFieldType.ftText:
						field = new MyTextField();
						break;
					case MyFieldType.ftFileCombo:
						field = new MyFileComboField();
						break;
					case MyFieldType.ftIntCombo:
						field = new MyIntComboField();
						break;
					case MyFieldType.ftInt:
						field = new MyIntField();
						break;
					case MyFieldType.ftCheckbox:
						field = new MyCheckboxField();
						break;
					case MyFieldType.ftFile:
						field = new MyFileField();
						break;
					case MyFieldType.ftSeparator:
						field = new MySeparatorField();
						break;
				}
				if(field == null)
				{
					// Unrecognised type names arrive here as ftUnknown, so the message shows 0.
					throw new Exception("Unknown type in "+cfgFile+" at line "+lineNo+": "+(int)fldType);
				}
				field.type = fldType;
				if(!GetPair("Name", ref field.name, cfg, cfgFile, ref lineNo)) break;
				if(!GetPair("Label", ref field.label, cfg, cfgFile, ref lineNo)) break;
				// The field name is also its translation key, and the Label line is the fallback
				// text.
				field.label = Localize(field.name, field.label);
				field.value = GetFieldValue(field);
				// Special records carry no control, no type-specific keys and no Default line, so
				// the next record starts right away.
				if(field.type == MyFieldType.ftSpecial)
				{
					ProcessSpecialField(field);
					continue;
				}
				// Help text comes only from the language file, under the field name followed by
				// "_Help"; without it there is no help button.
				field.help = Localize(field.name+"_Help", "");
				ControlMapItem c = new ControlMapItem();
				c.field = field;
				switch(field.type)
				{
					case MyFieldType.ftText:
						if(GetPair("Length", ref ((MyTextField)field).length, cfg, cfgFile, ref lineNo))
						{
							CreateTextField(c);
						}
						break;
					case MyFieldType.ftFileCombo:
						if(GetPair("Filter", ref ((MyFileComboField)field).filter, cfg, cfgFile, ref lineNo))
						{
							CreateFileComboField(c);
						}
						break;
					case MyFieldType.ftIntCombo:
						string data = null;
						if(GetPair("Values", ref data, cfg, cfgFile, ref lineNo))
						{
							// Each entry is also a translation key. Only the position of an entry
							// is stored as the setting, so translated texts can differ between
							// languages.
							string[] values = data.Split(';');
							if(values.Length == 0)
							{
								throw new Exception("Empty values of "+field.name+" in "+cfgFile+" at line "+lineNo+": "+data);
							}
							((MyIntComboField)field).values = new System.Collections.ArrayList(values.Length);
							for(int i=0; i<values.Length; ++i)
							{
								((MyIntComboField)field).values.Add(Localize(values[i], values[i]));
							}
							CreateIntComboField(c);
						}
						break;
					case MyFieldType.ftInt:
						if(GetPair("Min", ref ((MyIntField)field).min, cfg, cfgFile, ref lineNo))
						{
							if(GetPair("Max", ref ((MyIntField)field).max, cfg, cfgFile, ref lineNo))
							{
								CreateIntField(c);
							}
						}
						break;
					case MyFieldType.ftCheckbox:
						CreateCheckboxField(c);
						break;
					case MyFieldType.ftFile:
						if(GetPair("Filter", ref ((MyFileField)field).filter, cfg, cfgFile, ref lineNo))
						{
							CreateFileField(c);
						}
						break;
					// A separator opens a new page titled with its label and resets the vertical
					// position. The separator label is also placed at the top of that page, since
					// the code below adds it like any other control.
					case MyFieldType.ftSeparator:
						CreateSeparatorField(c);
						if(c.control != null)
						{
							if(currentPage != null) currentPage.ResumeLayout(false);
							currentPage = new TabPage();
							currentPage.SuspendLayout();
							currentPage.AutoScroll = true;
							currentPage.Text = c.field.label;
							tabCtrl.TabPages.Add(currentPage);
							nTop = nMarginTop;
						}
						break;
				}
				string value = "";
				// Reads exactly one line, so a Default line must directly follow the record's last
				// key, apart from one blank or comment line.
				if(GetPairDefault(ref value, cfg, cfgFile, ref lineNo))
				{
					// Defaults apply only to fields that had no stored setting. A stored value,
					// even an empty one, always wins.
					if(field.isNew)
					{
						if(c.control is CheckBox)
						{
							((CheckBox)c.control).Checked = int.Parse(value)==1;
						}
						else if(field.type == MyFieldType.ftIntCombo)
						{
							// An int combo's default is an entry's index, as it is stored.
							SelectIndex((ComboBox)c.control, value);
						}
						else if(c.control is TextBox)
						{
							((TextBox)c.control).Text = value;
						}
						else if(c.control is ComboBox)
						{
							((ComboBox)c.control).Text = value;
						}
					}
				}
				if(c.control != null)
				{
					// Fields that come before any separator go on a page titled "General".
					if(currentPage == null)
					{
						currentPage = new TabPage();
						currentPage.SuspendLayout();
						currentPage.AutoScroll = true;
						currentPage.Text = "General";
						tabCtrl.TabPages.Add(currentPage);
						nTop = nMarginTop;
					}
					controlMap.Add(c);
					if(c.label != null)
					{
						currentPage.Controls.Add(c.label);
					}
					if(c.help != null)
					{
						currentPage.Controls.Add(c.help);
					}
					if(c.control != null)
					{
						currentPage.Controls.Add(c.control);
					}
					if(c.extra != null)
					{
						currentPage.Controls.Add(c.extra);
					}
					// Moves nTop down by the height of this row, so rows follow one another in
					// file order.
					AlignItem(c, ref nTop);
				}
			}
			if(currentPage != null) currentPage.ResumeLayout(false);
			cfg.Close();
			// Checked after the whole file is read; separator labels count as controls.
			if(controlMap.Count == 0) throw new Exception("No valid data found in "+cfgFile+", please check its contents");
			AddAbout(tabCtrl);
		}

		/// <summary>
		/// Appends a last page titled "?" with two bold labels. They go through the same separator
		/// path, so they are laid out like section titles, and GetGuiFieldValue never returns a
		/// value for them.
		/// </summary>
		private void AddAbout(TabControl tabs)
		{
			TabPage currentPage = new TabPage();
			currentPage.Text = "?";
			tabs.TabPages.Add(currentPage);
			int nTop = nMarginTop;
			ControlMapItem aboutItem = new ControlMapItem();
			aboutItem.field = new MySeparatorField();
			aboutItem.field.name = "About";
			aboutItem.field.type = MyFieldType.ftSeparator;
			aboutItem.field.label = msgAbout;
			CreateSeparatorField(aboutItem);
			if(aboutItem.control != null)
			{
				currentPage.Controls.Add(aboutItem.control);
			}
			controlMap.Add(aboutItem);
			AlignItem(aboutItem, ref nTop);
			ControlMapItem versionItem = new ControlMapItem();
			versionItem.field = new MySeparatorField();
			versionItem.field.name = "Version";
			versionItem.field.type = MyFieldType.ftSeparator;
			versionItem.field.label = msgVersion;
			CreateSeparatorField(versionItem);
			if(versionItem.control != null)
			{
				currentPage.Controls.Add(versionItem.control);
			}
			controlMap.Add(versionItem);
			AlignItem(versionItem, ref nTop);
		}

		/// <summary>
		/// Returns false at end of file or when the single line read is blank or a comment. Any
		/// other line must be a Default= line, or reading stops with an exception.
		/// </summary>
		private bool GetPairDefault(ref string value, TextReader data, string file, ref int lineNo)
		{
			string line;
			if((line = data.ReadLine()) != null)
			{
				++lineNo;
				if(line.Length > 0 && !line.StartsWith(@"//") && !line.StartsWith(";"))
				{
					string[] pair = line.Split('=');
					if(pair.Length < 2 || pair[0].ToLower().CompareTo("default") != 0)
					{
						throw new Exception("Error reading the "+file+" at line "+lineNo+": "+line);
					}
					value = pair[1];
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Skips blank and comment lines and returns the value of the next line, which must have
		/// the expected key, compared without case. So "name=x" matches a request for "Name".
		/// </summary>
		private bool GetPair(string name, ref string value, TextReader data, string file, ref int lineNo)
		{
			string line;
			while((line = data.ReadLine()) != null)
			{
				++lineNo;
				if(line.Length > 0 && !line.StartsWith(@"//") && !line.StartsWith(";"))
				{
					string[] pair = line.Split('=');
					if(pair.Length < 2 || pair[0].ToLower().CompareTo(name.ToLower()) != 0)
					{
						throw new Exception("Error reading the "+file+" at line "+lineNo+": "+line);
					}
					// Only the text between the first and second "=" is kept, so a Filter such as
					// "Text|*.txt" works but a value holding "=" is cut short.
					value = pair[1];
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A value that is not a whole number stops loading with an exception naming the key and
		/// line.
		/// </summary>
		private bool GetPair(string name, ref int value, TextReader data, string file, ref int lineNo)
		{
			string _value = "";
			if(GetPair(name, ref _value, data, file, ref lineNo))
			{
				try
				{
					value = int.Parse(_value);
					return true;
				}
				catch(Exception)
				{
					throw new Exception("Error value for "+name+" in "+file+" at line "+lineNo+": "+_value);
				}
			}
			return false;
		}

		/// <summary>
		/// Maps the type word without case, for example "IntCombo" to ftIntCombo. Unknown words
		/// become ftUnknown and still return true, so the caller decides how to fail.
		/// </summary>
		private bool GetPair(string name, ref MyFieldType value, TextReader data, string file, ref int lineNo)
		{
			string _value = "";
			if(GetPair(name, ref _value, data, file, ref lineNo))
			{
				string type = _value.ToLower();
				if(type.CompareTo("special") == 0) value = MyFieldType.ftSpecial;
				else if(type.CompareTo("text") == 0) value = MyFieldType.ftText;
				else if(type.CompareTo("filecombo") == 0) value = MyFieldType.ftFileCombo;
				else if(type.CompareTo("intcombo") == 0) value = MyFieldType.ftIntCombo;
				else if(type.CompareTo("int") == 0) value = MyFieldType.ftInt;
				else if(type.CompareTo("checkbox") == 0) value = MyFieldType.ftCheckbox;
				else if(type.CompareTo("file") == 0) value = MyFieldType.ftFile;
				else if(type.CompareTo("separator") == 0) value = MyFieldType.ftSeparator;
				else value = MyFieldType.ftUnknown;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Names that are not listed here are ignored. The label, already translated, becomes the
		/// new text.
		/// </summary>
		private void ProcessSpecialField(MyField field)
		{
			if(field.name.ToLower().CompareTo("formtitle") == 0)
			{
				form.Text = field.label;
			}
			else if(field.name.ToLower().CompareTo("helphdr") == 0)
			{
				msgHelpHdr = field.label;
			}
			else if(field.name.ToLower().CompareTo("wrongint") == 0)
			{
				msgWrongInt = field.label;
			}
			else if(field.name.ToLower().CompareTo("wronginthdr") == 0)
			{
				msgWrongIntHdr = field.label;
			}
			else if(field.name.ToLower().CompareTo("wrongintrange") == 0)
			{
				msgWrongIntRange = field.label;
			}
			else if(field.name.ToLower().CompareTo("wrongintrangehdr") == 0)
			{
				msgWrongIntRangeHdr = field.label;
			}
			else if(field.name.ToLower().CompareTo("saveonexit") == 0)
			{
				msgSaveOnExit = field.label;
			}
			else if(field.name.ToLower().CompareTo("saveonexithdr") == 0)
			{
				msgSaveOnExitHdr = field.label;
			}
			else if(field.name.ToLower().CompareTo("restartcontacts") == 0)
			{
				msgRestartContacts = field.label;
			}
			else if(field.name.ToLower().CompareTo("restartcontactshdr") == 0)
			{
				msgRestartContactsHdr = field.label;
			}
			else if(field.name.ToLower().CompareTo("about") == 0)
			{
				msgAbout = field.label;
			}
			else if(field.name.ToLower().CompareTo("okbutton") == 0)
			{
				// Renames the first top-level menu item whose text is "ok", ignoring case; the
				// form must have a main menu when this record appears.
				foreach(MenuItem item in form.Menu.MenuItems)
				{
					if(item != null && item.Text.ToLower().CompareTo("ok") == 0)
					{
						item.Text = field.label;
						break;
					}
				}
			}
			else if(field.name.ToLower().CompareTo("cancelbutton") == 0)
			{
				foreach(MenuItem item in form.Menu.MenuItems)
				{
					if(item != null && item.Text.ToLower().CompareTo("cancel") == 0)
					{
						item.Text = field.label;
						break;
					}
				}
			}
		}
		
		/// <summary>
		/// Lays out one row at vertical position y and moves y past it. Checkboxes and separators
		/// have no separate label, so they start 10 pixels in; other controls start after the label
		/// column.
		/// </summary>
		private void AlignItem(ControlMapItem item, ref int y)
		{
			int left = 0;
			int labelHeight = AlignLabel(item.label, item.control, y);
			if(item.field.type == MyFieldType.ftCheckbox || item.field.type==MyFieldType.ftSeparator) left = 10;
			else left = nMinLabelWidth;
			AlignControl(item.control, y, left, labelHeight);
			// AlignControl has already set the control's height. Example: a 3-line label 45 pixels
			// high beside a 20-pixel control moves y by 45, while a 15-pixel label moves it by
			// 20+3.
			if(labelHeight > item.control.Height) y += labelHeight;
			else y += item.control.Height+nItemSpacing;
			if(item.extra != null)
			{
				// For file fields the "..." button takes its width from the end of the text box,
				// so it sits just left of the help button.
				if(item.field.type == MyFieldType.ftFile)
				{
					item.control.Width -= nHelpButtonWidth;
					item.extra.Left = item.control.Right;
					item.extra.Width = nHelpButtonWidth;
					item.extra.Top = item.control.Top;
					item.extra.Height = item.control.Height;
				}
			}
			AlignHelpButton(item.help, item.control.Top, item.control.Height);
		}

		/// <summary>
		/// Returns 0 when there is no label. Otherwise it returns the label's height, which
		/// AlignItem compares with the control's height to size the row.
		/// </summary>
		private int AlignLabel(Control label, Control control, int y)
		{
			if(label == null) return 0;
			Graphics gr = form.CreateGraphics();
			SizeF textSize = gr.MeasureString(label.Text, label.Font);
			int nLabelWidth = (int)textSize.Width+5;
			label.Height = (int)textSize.Height+3;
			gr.Dispose();
			if(nLabelWidth > nMinLabelWidth)
			{
				label.Top = y;
				// Example: a text 255 pixels wide in a 102-pixel column gives 255/102+1 = 3 lines
				// of height.
				label.Height = ((nLabelWidth/nMinLabelWidth)+1)*label.Height;
			}
			else
			{
				// A one-line label is centred on the control's current height, which is still the
				// default height before AlignControl runs.
				label.Top = y + (control.Height-label.Height)/2;
			}
			label.Left = nMarginLeft;
			label.Width = nMinLabelWidth;
			return label.Height;
		}

		/// <summary>
		/// Help buttons line up against the right margin and match the height of their control.
		/// </summary>
		private void AlignHelpButton(Control helpButton, int controlTop, int controlHeight)
		{
			if(helpButton == null) return;
			helpButton.Top = controlTop;
			helpButton.Left = form.Width-nMarginRight-nHelpButtonWidth;
			helpButton.Width = nHelpButtonWidth;
			helpButton.Height = controlHeight;
		}

		private void AlignControl(Control control, int y, int left, int labelHeight)
		{
			if(control == null) return;
			control.Top = y;
			// When the label is taller, the control is centred on it; half of the difference is
			// added.
			if(labelHeight > control.Height) control.Top += (labelHeight-control.Height)/2;
			control.Left = nMarginLeft+left;
			// Example: with the sizes from the constructor, a control starting at 104 is
			// 240-14-20-104 = 102 pixels wide and ends where the help button begins.
			control.Width = form.Width-nMarginRight-nHelpButtonWidth-control.Left;
			Graphics gr = form.CreateGraphics();
			SizeF textSize = gr.MeasureString("?", control.Font);
			// Height comes from one line of the control's font, so multi-line controls are not
			// expected.
			control.Height = (int)textSize.Height+5;
			gr.Dispose();
		}

		private Control CreateLabel(string text)
		{
			System.Windows.Forms.Label label = new System.Windows.Forms.Label();
			label.Text = text;
			label.TextAlign = System.Drawing.ContentAlignment.TopRight;
			return label;
		}

		/// <summary>
		/// Returns null when there is no help text; the rest of the layout then leaves that slot
		/// empty.
		/// </summary>
		private Control CreateHelpButton(MyField field)
		{
			if(field == null || field.help.Length == 0) return null;
			System.Windows.Forms.Button button = new System.Windows.Forms.Button();
			button.Text = "?";
			// The field travels in Tag so one click handler serves every help button.
			button.Tag = field;
			button.Click += new EventHandler(HelpButton_Click);
			return button;
		}

		private void HelpButton_Click(object sender, EventArgs e)
		{
			Button button = (Button)sender;
			if(button == null) return;
			MyField field = (MyField)button.Tag;
			if(field == null) return;
			if(field.help.Length > 0)
				MessageBox.Show(field.help, msgHelpHdr, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
		}

		private void CreateTextField(ControlMapItem c)
		{
			MyTextField f = (MyTextField)c.field;
			c.label = CreateLabel(f.label);
			c.help = CreateHelpButton(f);
			TextBox textBox = new TextBox();
			// Limits typed input to the Length key from the field-description file.
			textBox.MaxLength = f.length;
			textBox.Text = f.value;
			c.control = textBox;
		}

		/// <summary>
		/// Lists the files in the program folder that match the Filter key used as a search
		/// pattern, for example "*.clng". The stored value selects the entry with the same base
		/// name, ignoring case, or nothing.
		/// </summary>
		private void CreateFileComboField(ControlMapItem c)
		{
			MyFileComboField f = (MyFileComboField)c.field;
			c.label = CreateLabel(f.label);
			c.help = CreateHelpButton(f);
			string lowerValue = f.value.ToLower();
			int selectedIdx = -1;
			ComboBox fileCombo = new ComboBox();
			DirectoryInfo dir = new DirectoryInfo(programPath);
			FileInfo[] files = dir.GetFiles(f.filter);
			foreach(FileInfo file in files)
			{
				// Cuts the name at its extension, so "english.clng" is listed as "english".
				string name = file.Name.Substring(0, file.Name.IndexOf(file.Extension));
				int idx = fileCombo.Items.Add(name);
				if(name.ToLower().CompareTo(lowerValue) == 0) selectedIdx = idx;
			}
			fileCombo.SelectedIndex = selectedIdx;
			c.control = fileCombo;
		}

		/// <summary>
		/// Adds the translated entries in file order and selects the one whose position is the
		/// stored number.
		/// </summary>
		private void CreateIntComboField(ControlMapItem c)
		{
			MyIntComboField f = (MyIntComboField)c.field;
			c.label = CreateLabel(f.label);
			c.help = CreateHelpButton(f);
			ComboBox comboBox = new ComboBox();
			foreach(string item in f.values) {
				comboBox.Items.Add(item);
			}
			SelectIndex(comboBox, f.value);
			c.control = comboBox;
		}

		private void SelectIndex(ComboBox comboBox, string index)
		{
			try
			{
				// An index that is not a number or is out of range leaves the combo unselected.
				comboBox.SelectedIndex = int.Parse(index);
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// The text is set before the handler is attached, so a stored value that is out of range
		/// gives no warning when the form opens.
		/// </summary>
		private void CreateIntField(ControlMapItem c)
		{
			MyIntField f = (MyIntField)c.field;
			c.label = CreateLabel(f.label);
			c.help = CreateHelpButton(f);
			TextBox textBox = new TextBox();
			textBox.Text = f.value;
			textBox.TextChanged += new EventHandler(intFieldChangedEventHandler);
			c.control = textBox;
		}

		/// <summary>
		/// Checks a number text box on every change, finding its range through controlMap. A
		/// Default applied in CreateFields runs before the entry is added there, so it raises no
		/// warning.
		/// </summary>
		private void intFieldChangedEventHandler(object sender, EventArgs e)
		{
			TextBox textBox = (TextBox)sender;
			foreach(ControlMapItem c in controlMap)
			{
				if(c.control == textBox)
				{
					// Empty text is accepted without a message, so a field can be cleared before
					// typing a new number.
					if(textBox.Text.Length > 0)
					{
						try
						{
							int n = int.Parse(textBox.Text);
							MyIntField f = (MyIntField)c.field;
							// Both bounds are inclusive. Example: with Min=1 and Max=60, "70"
							// warns but "60" does not. The text is kept either way, since this
							// only warns.
							if(n<f.min || n>f.max)
							{
								MessageBox.Show(String.Format(msgWrongIntRange, f.min, f.max), msgWrongIntRangeHdr, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
							}
						}
						catch(Exception)
						{
							// Any text that does not parse, such as a lone "-", gives this
							// message.
							MessageBox.Show(msgWrongInt, msgWrongIntHdr, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
						}
					}
					return;
				}
			}
		}

		/// <summary>
		/// The checkbox shows its own label text, so no separate label is made.
		/// </summary>
		private void CreateCheckboxField(ControlMapItem c)
		{
			MyCheckboxField f = (MyCheckboxField)c.field;
			c.help = CreateHelpButton(f);
			CheckBox checkBox = new CheckBox();
			checkBox.Text = f.label;
			try
			{
				// A stored value that is empty or not a number leaves the box clear.
				checkBox.Checked = int.Parse(f.value)==1;
			}
			catch(Exception)
			{
			}
			c.control = checkBox;
		}

		/// <summary>
		/// Pairs a text box with a "..." button that opens a file picker. The button's Tag holds
		/// the whole entry, so the handler can reach both the filter and the text box.
		/// </summary>
		private void CreateFileField(ControlMapItem c)
		{
			MyFileField f = (MyFileField)c.field;
			c.label = CreateLabel(f.label);
			c.help = CreateHelpButton(f);
			TextBox textBox = new TextBox();
			textBox.Text = f.value;
			c.control = textBox;
			Button button = new Button();
			button.Text = "...";
			button.Tag = c;
			button.Click += new EventHandler(FileButton_Click);
			c.extra = button;
		}

		private void FileButton_Click(object sender, EventArgs e)
		{
			Button button = (Button)sender;
			if(button == null) return;
			ControlMapItem c = (ControlMapItem)button.Tag;
			if(c == null) return;
			if(c.field.type == MyFieldType.ftFile)
			{
				MyFileField f = (MyFileField)c.field;
				OpenFileDialog openFileDialog = new OpenFileDialog();
				// Here Filter is used in the file dialog format ("description|pattern"), unlike
				// the search pattern of a file combo.
				openFileDialog.Filter = f.filter;
				openFileDialog.FilterIndex = 1;
				if(openFileDialog.ShowDialog() == DialogResult.OK)
				{
					// The full path of the chosen file replaces the text and becomes the stored
					// value on save.
					c.control.Text = openFileDialog.FileName;
				}
			}
		}

		/// <summary>
		/// A bold dark-blue label that serves as a page title or as text on the about page; it has
		/// no help button and no value.
		/// </summary>
		private void CreateSeparatorField(ControlMapItem c)
		{
			MySeparatorField f = (MySeparatorField)c.field;
			System.Windows.Forms.Label label = new System.Windows.Forms.Label();
			label.Text = f.label;
			label.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			label.Font = new System.Drawing.Font(label.Font.Name, label.Font.Size, System.Drawing.FontStyle.Bold);
			label.ForeColor = System.Drawing.Color.DarkBlue;
			c.control = label;
		}
		
		/// <summary>
		/// Describes one record of the field-description file as it was read.
		/// </summary>
		private class MyField
		{
			public string name = null;
			public string label = null;
			public string help = null;
			public MyFieldType type = MyFieldType.ftUnknown;
			/// <summary>
			/// Stored string form: "1"/"0" for checkboxes, a position for int combos, a base file
			/// name for file combos.
			/// </summary>
			public string value= null;
			/// <summary>
			/// True when the name was missing from the settings, so the record's Default applies.
			/// </summary>
			public bool isNew = false;
		}
		private class MySpecialField: MyField
		{
		}
		private class MyTextField: MyField
		{
			public int length = 0;
		}
		private class MyFileComboField: MyField
		{
			public string filter = null;
		}
		private class MyIntComboField: MyField
		{
			/// <summary>
			/// Display texts in file order after translation; the setting stores a position in this
			/// list.
			/// </summary>
			public System.Collections.ArrayList values = null;
		}
		private class MyIntField: MyField
		{
			/// <summary>
			/// Inclusive range, used only for warnings while typing.
			/// </summary>
			public int min = 0;
			public int max = 0;
		}
		private class MyCheckboxField: MyField
		{
		}
		private class MyFileField: MyField
		{
			public string filter = null;
		}
		private class MySeparatorField: MyField
		{
		}
		/// <summary>
		/// Parsed from the Field key; ftUnknown also stands for type words that were not
		/// recognised.
		/// </summary>
		private enum MyFieldType
		{
			ftUnknown=0,
			ftSpecial,
			ftText,
			ftFileCombo,
			ftIntCombo,
			ftInt,
			ftCheckbox,
			ftSeparator,
			ftFile
		}
		/// <summary>
		/// Ties a field to its created controls; label, help and extra stay null when not used.
		/// </summary>
		private class ControlMapItem
		{
			public MyField field = null;
			public Control control = null;
			public Control label = null;
			public Control help = null;
			/// <summary>
			/// Set only for file fields, where it holds the "..." button.
			/// </summary>
			public Control extra = null;
		}
		private class SettingsMapItem
		{
			public string section = null;
			public string name = null;
			public string value = null;
			public System.Collections.ArrayList comments = null;

			public SettingsMapItem() {}
			/// <summary>
			/// Copies the scratch item filled by GetIniPair. The comment list is shared, not
			/// duplicated, which is safe only because GetIniPair starts a new list on each call.
			/// </summary>
			public SettingsMapItem(SettingsMapItem item)
			{
				section = item.section;
				name= item.name;
				value = item.value;
				comments = item.comments;
			}
		}
		private class LanguageMapItem
		{
			public string key = null;
			public string value = null;

			public LanguageMapItem() {}
			public LanguageMapItem(LanguageMapItem item)
			{
				key = item.key;
				value = item.value;
			}
		}
	}
}
