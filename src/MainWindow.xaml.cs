using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

using System.IO;
using Forms = System.Windows.Forms;

namespace WF_ProjectSwitch
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Matches any character other than a digit, '.' or '-'. Each typed chunk is checked alone,
        /// so the whole field can still hold text like "1-.2".
        /// </summary>
        private static readonly Regex _regex = new Regex("[^0-9.-]+");
        private static readonly String EnvVarWindowPositionX = "ACQ_ScreenOffsetH";
        private static readonly String EnvVarWindowPositionY = "ACQ_ScreenOffsetV";
        private static readonly String EnvVarWindowWidth = "ACQ_ScreenWidth";
        private static readonly String EnvVarWindowHeight = "ACQ_ScreenHeight";

        private static readonly String EnvVarMediaRoot = "ACQ_MediaRoot";

        private static readonly String ProjectConfigXml = "never send\\media\\project\\configs.xml";

        private String WindowPositionX;
        private String WindowPositionY;
        private String WindowPositionW;
        private String WindowPositionH;

        private String MediaRoot;

        private String DoohadUrl;

        private XmlDocument ProjectConfigDocument;

        public MainWindow()
        {
            InitializeComponent();

            WindowPositionX = GetEnvVariable(EnvVarWindowPositionX, "0");
            WindowPositionY = GetEnvVariable(EnvVarWindowPositionY, "0");
            // The default size is the primary screen's full bounds at construction time.
            WindowPositionW = GetEnvVariable(EnvVarWindowWidth, Forms.Screen.PrimaryScreen.Bounds.Width.ToString());
            WindowPositionH = GetEnvVariable(EnvVarWindowHeight, Forms.Screen.PrimaryScreen.Bounds.Height.ToString());

            // FindMediaRoot runs even when the variable is already set, because the argument is
            // evaluated first.
            MediaRoot = GetEnvVariable(EnvVarMediaRoot, FindMediaRoot());

            // attempt to fetch the kiosk url from the config file
            try
            {
                ProjectConfigDocument = new XmlDocument();
                ProjectConfigDocument.Load(System.IO.Path.Combine(MediaRoot, ProjectConfigXml));
                // Missing elements along configs/adverts/doohad/url are created in memory, so a
                // file without them gives an empty url rather than an exception.
                XmlNode configs = GetNode(ProjectConfigDocument, "configs");
                XmlNode adverts = GetNode(configs, "adverts");
                XmlNode doohad = GetNode(adverts, "doohad");
                XmlNode url = GetNode(doohad, "url");
                DoohadUrl = url.InnerText;
            }
            catch (Exception)
            {
                // Any failure, such as a missing file or bad XML, falls back to the default feed
                // url.
                DetectUrl();
                DoohadUrl = tbUrl.Text;
            }

            // Runs only after every field is loaded, so the text boxes show the values in use.
            ResetWindowData();
            ResetMediaRoot();
            ResetURL();
        }

        // resets data back to last opened or saved values
        private void ResetWindowData()
        {
            WindowOverrideLeft.Text = WindowPositionX;
            WindowOverrideTop.Text = WindowPositionY;
            WindowOverrideWidth.Text = WindowPositionW;
            WindowOverrideHeight.Text = WindowPositionH;
        }

        // resets data back to last opened or saved values
        private void ResetMediaRoot()
        {
            tbMediaRoot.Text = MediaRoot;
        }

        // resets data back to last opened or saved values
        private void ResetURL()
        {
            tbUrl.Text = DoohadUrl;
        }

        // saves the data in the window location to the registry.
        private void SaveWindowData()
        {
            WindowPositionX = WindowOverrideLeft.Text;
            WindowPositionY = WindowOverrideTop.Text;
            WindowPositionW = WindowOverrideWidth.Text;
            WindowPositionH = WindowOverrideHeight.Text;

            SetEnvVariable(EnvVarWindowPositionX, WindowPositionX);
            SetEnvVariable(EnvVarWindowPositionY, WindowPositionY);
            SetEnvVariable(EnvVarWindowWidth, WindowPositionW);
            SetEnvVariable(EnvVarWindowHeight, WindowPositionH);
        }

        // saves the entered media root to the registry.
        private void SaveMediaRoot()
        {
            MediaRoot = tbMediaRoot.Text;

            SetEnvVariable(EnvVarMediaRoot, MediaRoot);
        }

        // saves the entered url to the project config file.   if it fails, this shows why and returns false.
        private bool SaveUrl()
        {
            DoohadUrl = tbUrl.Text;

            try
            {
                // The file is reloaded before editing, so only the url node changes and other
                // edits on disk are kept.
                ProjectConfigDocument = new XmlDocument();
                ProjectConfigDocument.Load(System.IO.Path.Combine(MediaRoot, ProjectConfigXml));
                XmlNode configs = GetNode(ProjectConfigDocument, "configs");
                XmlNode adverts = GetNode(configs, "adverts");
                XmlNode doohad = GetNode(adverts, "doohad");
                XmlNode url = GetNode(doohad, "url");
                // The path is built from the MediaRoot field, not from the text box.
                url.InnerText = DoohadUrl;
                ProjectConfigDocument.Save(System.IO.Path.Combine(MediaRoot, ProjectConfigXml));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The url could not be saved to " + System.IO.Path.Combine(MediaRoot, ProjectConfigXml) + ":\n" + ex.Message);
                return false;
            }

            return true;
        }

        // Attempts to automatically detect the main screen resolution and fill in the logic
        private void DetectWindow()
        {
            System.Drawing.Rectangle size = Forms.Screen.PrimaryScreen.Bounds;

            WindowOverrideLeft.Text = "0";
            WindowOverrideTop.Text = "0";
            WindowOverrideWidth.Text = size.Width.ToString();
            WindowOverrideHeight.Text = size.Height.ToString();
        }

        // Attempts to automatically detect the kiosks location the logic
        private void DetectMediaRoot()
        {
            tbMediaRoot.Text = FindMediaRoot();
        }

        // fills in the default feed url
        private void DetectUrl()
        {
            tbUrl.Text = "https://doohad.com/rss?uid=%%kioskid%%";
        }

        // attempts to parse the given string as an int.   if it fails, this returns the def.
        private int FromString(String str, int def)
        {
            try
            {
                // Only FormatException falls back to def. Null or out-of-range input still throws.
                return int.Parse(str);
            }
            catch (FormatException)
            {
                return def;
            }
        }

        private String FindMediaRoot()
        {
            // The trailing backslash keeps the folder form. Path.Combine gives the same result
            // with or without it.
            return System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\";
        }

        // attempts to fetch the key value from the registry.   if it fails, it adds the default value to the registry,
        // and returns the default.
        private String GetEnvVariable(String key, String defaultValue)
        {
            // An unset or empty user variable counts as missing. The default is then written back,
            // so the first run stores every default for later runs.
            String retVal = Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.User);
            if (!String.IsNullOrEmpty(retVal))
            {
                return retVal;
            }
            else
            {
                SetEnvVariable(key, defaultValue);
            }

            return defaultValue;
        }

        private void SetEnvVariable(String name, String value)
        {
            // Null or empty values are never written. Clearing a box and saving leaves the old
            // user variable in place, while the field keeps the empty text.
            if (String.IsNullOrEmpty(value))
            {
                return;
            }

            try
            {
                // Failures are ignored, so a save can look successful without changing anything.
                Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.User);
            }
            catch (Exception)
            {
            }
        }

        // attempts to fetch a node from the xml (by name)... if it can't find it, it creates it,
        // appends it to the parent and returns it.
        private XmlNode GetNode(XmlNode parent, String name)
        {
            foreach (XmlNode child in parent.ChildNodes)
            {
                // Names are matched ignoring case, and the first match wins.
                if (child.Name.ToLower() == name.ToLower())
                {
                    return child;
                }
            }

            // A missing element is created with no namespace and appended as the last child. On
            // save it is written to the file.
            XmlNode node = ProjectConfigDocument.CreateNode(XmlNodeType.Element, name, "");
            parent.AppendChild(node);

            return node;
        }

        // when a key gets pressed, this checks to make sure it's a valid numeric input
        private void WindowOverride_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Setting Handled to true drops the keystroke before it reaches the box.
            e.Handled = _regex.IsMatch(e.Text);
        }

        // sets the currently entered position as the new registry value
        private void btnPositionSave_Click(object sender, RoutedEventArgs e)
        {
            SaveWindowData();
        }

        // sets the active position to the last known good save
        private void btnPositionReset_Click(object sender, RoutedEventArgs e)
        {
            ResetWindowData();
        }

        // attempts to automatically detect the main screen resolution and fill in the logic
        private void btnAutoDetectWindow_Click(object sender, RoutedEventArgs e)
        {
            DetectWindow();
        }

        // saves the currently entered url to the project config file
        private void btnUrlSave_Click(object sender, RoutedEventArgs e)
        {
            SaveUrl();
        }

        // sets the active url to the last known good save
        private void btnUrlReset_Click(object sender, RoutedEventArgs e)
        {
            ResetURL();
        }

        // fills in the default feed url
        private void btnUrlDefault_Click(object sender, RoutedEventArgs e)
        {
            DetectUrl();
        }

        // sets the active mediaroot
        private void btnMediaRootSave_Click(object sender, RoutedEventArgs e)
        {
            SaveMediaRoot();
        }

        // sets the active media root to the last known good save
        private void btnMediaRootReset_Click(object sender, RoutedEventArgs e)
        {
            ResetMediaRoot();
        }

        // attempts to automatically detect the kiosks root media folder
        private void btnMediaRootDefault_Click(object sender, RoutedEventArgs e)
        {
            DetectMediaRoot();
        }

        // save and exit
        private void btnSaveAll_Click(object sender, RoutedEventArgs e)
        {
            SaveWindowData();
            // This must come before SaveUrl, because SaveUrl writes under the MediaRoot set here.
            SaveMediaRoot();
            if (SaveUrl())
            {
                // The app only closes when the url was saved. The window and media-root values are
                // already stored even if the url save fails.
                Application.Current.Shutdown();
            }
        }
    }
}
