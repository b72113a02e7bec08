using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.IO;
using System.Windows.Controls.Primitives;
//
using IniParser;
using driverPackageControlCenter.Tools.HtmlConverter;
//
// Language support
namespace driverPackageControlCenter
{
    /// <summary>
    /// All state is static, so one selected language is shared by every window in the process.
    /// </summary>
    public class LanguageManager
    {
        public const string LM_COMMON_SECTION = "Common";   // It's optional to make an own common section, but it will provide faster ini readdings (GetString is faster the the general GetStringWithNoSectionPointer)
        //
        public enum MissingTagResponse
        {
            Text = 0,
            /// <summary>
            /// With Null, callers can tell a missing tag from an empty one and keep a control's
            /// existing text, which is how SetupControls uses it.
            /// </summary>
            Null = 1,
            EmptyString = 2
        };
        //
        public class LanguageObject
        {
            public IniParser.Model.IniData _iniData;
            //
            public string ID
            {
                get
                {
                    // This "id" value is the key that SetDefaultLanguage(string) and
                    // GetActiveLanguageID use to identify a language.
                    return (_iniData["file"]["id"]);
                }
            }
            public string Version
            {
                get
                {
                    return (_iniData["file"]["version"]);
                }
            }
            public string Language
            {
                get
                {
                    return (_iniData["file"]["language"]);
                }
            }
            public string Date
            {
                get
                {
                    return (_iniData["file"]["date"]);
                }
            }
            //
            // get DataStore by IniFile
            public LanguageObject(string fileName)
            {
                FileIniDataParser parser = new FileIniDataParser();
                // The file is read as UTF-8. A read or parse error propagates to the caller, and
                // both Init methods catch it for each file individually.
                _iniData = parser.ReadFile(fileName, System.Text.Encoding.UTF8);
            }
        };
        //
        public static List<LanguageObject> _languageObjectList;
        /// <summary>
        /// Null until a SetDefaultLanguage overload selects an entry. Reloading the list does not
        /// clear it.
        /// </summary>
        public static LanguageObject _currentLanguageObject;
        //
        public static List<LanguageObject> LanguageObjectList
        {
            get
            {
                return (_languageObjectList);
            }
        }

        // Find files
        public static bool Init(string sourceDir = "")
        {
            // This becomes true once enumeration completes, even if no files were found or some of
            // them failed to load.
            bool result = false;
            //
            _languageObjectList = new List<LanguageObject>();
            //
            // If param not set use my dest dir
            string langDir = sourceDir;
            // An empty argument means the driver package install directory is used instead.
            if (langDir == "")
            {
                langDir = BRABENIA.ParameterManager.DriverPackageInstallDir;
            }
            //
            try
            {
                // Only files directly in langDir are considered; subfolders are not searched.
                foreach (string filePath in Directory.EnumerateFiles(langDir, "*.lan", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        _languageObjectList.Add(new LanguageObject(filePath));
                    }
                    catch (Exception excp)
                    {
                        // A bad file shows a message box, and the loop continues with the
                        // remaining files.
                        System.Windows.Forms.MessageBox.Show("Can't load languagefile [" + filePath + "], e:" + excp.Message);
                        Console.WriteLine(excp.Message);
                    }
                }
                result = true;
            }
            catch (Exception excp)
            {
                // Reached when the directory cannot be enumerated, for example when it does not
                // exist. The method then returns false with an empty list.
                Console.WriteLine(excp.Message);
            }
            return (result);
        }

        // As above but load embedded resources 'xxxx.lan'
        public static bool InitFromResources()
        {
            //
            string[] rsNames = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();
            bool result = false;
            _languageObjectList = new List<LanguageObject>();
            //
            try
            {
                foreach (string entry in rsNames)
                {
                    // Resource names carry the namespace and folder as prefixes, so only the
                    // ending is checked.
                    if (entry.EndsWith(".lan"))
                    {
                        try
                        {
                            //
                            using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(entry))
                            {
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    // Own way  
                                    string tmpFileName = Path.GetTempFileName();
                                    // The using block closes the FileStream before parsing, so all
                                    // copied bytes are on disk when the parser opens the file.
                                    using (FileStream fs = File.Create(tmpFileName))
                                    {
                                        s.CopyTo(fs);
                                    }
                                    _languageObjectList.Add(new LanguageObject(tmpFileName));
                                    // The temporary copy is only needed while parsing, because the
                                    // parsed data is kept in memory.
                                    File.Delete(tmpFileName);
                                }
                            }
                            //
                        }
                        catch (Exception excp)
                        {
                            System.Windows.Forms.MessageBox.Show("Can't load languagefile [res], e:" + excp.Message);
                            Console.WriteLine(excp.Message);
                        }
                    }
                }
                // As in Init, this is true even when no resource was found or some failed to load.
                result = true;
            }
            catch (Exception excp)
            {
                Console.WriteLine(excp.Message);
            }
            return (result);
        }
        //
        // Check if current language has been set
        public static bool IsOK
        {
            get
            {
                // True once any language has been selected; it does not verify that the selected
                // entry contains any tags.
                return (_currentLanguageObject != null);
            }
        }
        // Select language file by reference
        public static void SetDefaultLanguage(LanguageObject languageObject)
        {
            // The reference does not have to come from the loaded list; any LanguageObject is
            // accepted.
            _currentLanguageObject = languageObject;
        }
        // Get current language file
        public static LanguageObject GetDefaultLanguage()
        {
            return (_currentLanguageObject);
        }
        // Get langauge ID
        public static string GetActiveLanguageID()
        {
            if (_currentLanguageObject == null)
            {
                // An empty string stands for "no language selected" rather than null.
                return ("");
            }
            return (_currentLanguageObject.ID);
        }
        // Select language file by ID
        public static bool SetDefaultLanguage(string id)
        {
            // The first entry with a matching ID wins, and duplicates later in the list are never
            // selected. The list must already exist, so Init or InitFromResources has to run
            // first.
            foreach (LanguageObject languageObject in _languageObjectList)
            {
                if (languageObject.ID == id)
                {
                    SetDefaultLanguage(languageObject);
                    return (true);
                }
            }
            // If no entry matches, the current language is left unchanged.
            return (false);
        }
        //
        // Gets string from language file, if entry not found depending on 'missingTagResponse' parameter:
        // <entry not found>: (text) default: '# missing tag #'  (Null) Null  (EmptyString) ""
        public static string T(string section, string tag, MissingTagResponse missingTagResponse = MissingTagResponse.Text)
        {
            // A tag that is absent from an existing section yields null, which the code below
            // turns into the requested response.
            string res = _currentLanguageObject._iniData[section][tag];
            //
            if (res == null)
            {
                App.Log.Error("#LanguageTag [" + section + "][" + tag + "] not found");
                // Every missing tag is logged as an error, even when the caller asked for Null or
                // EmptyString.
                switch (missingTagResponse)
                {
                    case MissingTagResponse.Null:
                        {
                            break;
                        }
                    case MissingTagResponse.EmptyString:
                        {
                            res = "";
                            break;
                        }
                    // Any enum value outside the three named ones is treated like Text.
                    default:
                    case MissingTagResponse.Text:
                        {
                            res = "# missing tag #";
                            break;
                        }
                }
            }
            //
            // Alow for multi line strings
            if (res != null)
            {
                // A literal backslash followed by n in the file becomes a real line break. For
                // example, the value First\nSecond is displayed on two lines.
                res = res.Replace("\\n", "\n");
            }
            return (res);
        }
        //
        // Gets an int value from language file, if entry not found return 0
        public static int I(string section, string tag)
        {
            // A missing tag yields 0, so a stored 0 and a missing entry look the same to the
            // caller.
            int res = 0;
            string tmpString = _currentLanguageObject._iniData[section][tag];
            if (tmpString != null)
            {
                // The value is parsed with the current culture, and non-numeric text throws a
                // FormatException to the caller.
                res = int.Parse(tmpString);
            }
            return (res);
        }

        //
        // Get all child of a certain type of a parent element
        public static IEnumerable<T> FindLogicalChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            // A null root yields an empty sequence instead of throwing.
            if (depObj != null)
            {
                // The search is lazy and depth-first, in pre-order: each child is yielded before
                // its own descendants, and the recursion continues below a match as well. A
                // logical tree can contain plain objects such as content strings, and these are
                // skipped.
                foreach (object rawChild in LogicalTreeHelper.GetChildren(depObj))
                {
                    if (rawChild is DependencyObject)
                    {
                        DependencyObject child = (DependencyObject)rawChild;
                        if (child is T)
                        {
                            yield return (T)child;
                        }
                        foreach (T childOfChild in FindLogicalChildren<T>(child))
                        {
                            yield return childOfChild;
                        }
                    }
                }
            }
        }

        // Support _root = Window, StackPanel, Border, GroupBox ...
        public static void SetupControls(DependencyObject root, string section)
        {
            App.Log.Debug("LanguageManager.SetupControls (s={0}) -Start", section);
            //
            // Set this to start over / or make a module that contain ini-file and control names
            bool doItByName = true;
            //
            //
            App.Log.Debug("Setting labels...");
            foreach (System.Windows.Controls.Label ctl in FindLogicalChildren<System.Windows.Controls.Label>(root))
            {
                // Controls without an x:Name have an empty Name and cannot be matched to a tag.
                if (ctl.Name != "")
                {
                    // A leading underscore excludes a label from translation. Only labels and
                    // buttons honour this prefix; the other control types below do not check it.
                    if (ctl.Name[0] == '_')
                    {
                        App.Log.Debug("Skipping " + ctl.Name);
                    }
                    else
                    {
                        if (doItByName == false)
                        {
                            ctl.Content = T(section, ctl.Name); // Error string returned (# missing tag #)
                        }
                        else
                        {
                            string res = T(section, ctl.Name, MissingTagResponse.Null);
                            if (res != null)
                            {
                                ctl.Content = res;
                            }
                            else
                            {
                                App.Log.Debug(" - {0} no language string found", ctl.Name);
                            }
                        }
                    }
                }
                else
                {
                    App.Log.Debug(" - Label with no name");
                }
            }
            //
            App.Log.Debug("Setting groupBox...");
            // For group boxes, the translated string goes into Header rather than Content.
            foreach (System.Windows.Controls.GroupBox ctl in FindLogicalChildren<System.Windows.Controls.GroupBox>(root))
            {
                if (ctl.Name != "")
                {
                    if (doItByName == false)
                    {
                        ctl.Header = T(section, ctl.Name);
                    }
                    else
                    {
                        string res = T(section, ctl.Name, MissingTagResponse.Null);
                        if (res != null)
                        {
                            ctl.Header = res;
                        }
                        else
                        {
                            App.Log.Debug(" - {0} no language string found", ctl.Name);
                        }
                    }
                }
                else
                {
                    App.Log.Debug(" - GroupBox with no name");
                }
            }
            //
            App.Log.Debug("Setting expanders...");
            foreach (System.Windows.Controls.Expander ctl in FindLogicalChildren<System.Windows.Controls.Expander>(root))
            {
                // This logs every expander name before it is checked, including empty ones.
                App.Log.Debug("::{0}", ctl.Name);
                if (ctl.Name != "")
                {
                    if (doItByName == false)
                    {
                        ctl.Header = T(section, ctl.Name);
                    }
                    else
                    {
                        string res = T(section, ctl.Name, MissingTagResponse.Null);
                        if (res != null)
                        {
                            ctl.Header = res;
                        }
                        else
                        {
                            App.Log.Debug(" - {0} no language string found", ctl.Name);
                        }
                    }
                }
                else
                {
                    App.Log.Debug(" - Expander with no name");
                }
            }
            //
            App.Log.Debug("Setting buttons (with no lables)...");
            // Plain buttons only; toggle buttons are handled in the next loop.
            foreach (System.Windows.Controls.Button ctl in FindLogicalChildren<System.Windows.Controls.Button>(root))
            {
                if (ctl.Name != "")
                {
                    if (ctl.Name[0] == '_')
                    {
                        App.Log.Debug("Skipping " + ctl.Name);
                    }
                    else
                    {
                        // Button content
                        if (ctl.Content is string)
                        {
                            string res = T(section, ctl.Name, MissingTagResponse.Null);
                            if (res != null)
                            {
                                ctl.Content = res;
                            }
                            else
                            {
                                App.Log.Debug(" - {0} no language string found", ctl.Name);
                            }
                        }
                        // Button tooltip
                        if (ctl.ToolTip != null)
                        {
                            string tt = T(section, ctl.Name + ".Tooltip", MissingTagResponse.Null);
                            if (tt != null)
                            {
                                ctl.ToolTip = tt;
                            }
                        }
                    }
                }
                else
                {
                    App.Log.Debug(" - Button with no name");
                }
            }
            //
            App.Log.Debug("Setting toggleButton...");
            // ToggleButton also covers CheckBox and RadioButton, which derive from it, so their
            // text is translated here as well.
            foreach (System.Windows.Controls.Primitives.ToggleButton ctl in FindLogicalChildren<System.Windows.Controls.Primitives.ToggleButton>(root))
            {
                if (ctl.Name != "")
                {
                    // Button content
                    if (ctl.Content is string)
                    {
                        string res = T(section, ctl.Name, MissingTagResponse.Null);
                        if (res != null)
                        {
                            ctl.Content = res;
                        }
                        else
                        {
                            App.Log.Debug(" - {0} no language string found", ctl.Name);
                        }
                    }
                    // Button tooltip
                    if (ctl.ToolTip != null)
                    {
                        string tt = T(section, ctl.Name + ".Tooltip", MissingTagResponse.Null);
                        if (tt != null)
                        {
                            ctl.ToolTip = tt;
                        }
                    }
                }
                else
                {
                    App.Log.Debug(" - Button with no name");
                }
            }
            //
            App.Log.Debug("Setting rtb...");
            foreach (System.Windows.Controls.RichTextBox ctl in FindLogicalChildren<System.Windows.Controls.RichTextBox>(root))
            {
                if (ctl.Name != "")
                {
                    // The string is handed to HtmlRichTextBoxBehavior.SetText rather than assigned
                    // directly, because a RichTextBox has no simple text property.
                    string res = T(section, ctl.Name, MissingTagResponse.Null);
                    if (res != null)
                    {
                        HtmlRichTextBoxBehavior.SetText(ctl, res);
                    }
                    else
                    {
                        App.Log.Debug(" - {0} no language string found", ctl.Name);
                    }
                    //
                    // Button tooltip
                    if (ctl.ToolTip != null)
                    {
                        string tt = T(section, ctl.Name + ".Tooltip", MissingTagResponse.Null);
                        if (tt != null)
                        {
                            ctl.ToolTip = tt;
                        }
                    }
                }
                else
                {
                    App.Log.Debug(" - RichTextBox with no name");
                }
            }
            App.Log.Debug("LanguageManager.SetupControls () -Stop", section);
        }

    };
};
