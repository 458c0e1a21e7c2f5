/*
 * Sets up and tears down the application's shared static state. Startup loads the config, sets the
 * UI culture, opens the log file when enabled, and picks a stage class from the configured
 * controller type. It then builds the view model, initializes the stage and, if that succeeds with
 * a positive polling period, starts a background thread that queries the stage repeatedly.
 * ShutDown stops that thread before closing the logger and disposing the stage. CfgPathname also
 * supplies the folder for Config.Filename, and XmlTextWriterWithoutSelfClosingTag is the writer
 * Config.Save uses for its current format.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Media3D;
using System.Windows.Resources;
using System.Xml;

namespace ValraRel
{
    /// <summary>
    /// A class for managing this application and its windows.
    /// </summary>
    public static class AppManager
    {
        /// <summary>
        /// Name of the subfolder created under the common application data folder when the
        /// executable's folder lacks full control.
        /// </summary>
        public const string VALRAREL    = "ValraRel";
        /// <summary>
        /// Decimal megabyte used as the log size warning threshold, so a 1,000,001-byte log file
        /// triggers the warning but a 1,000,000-byte one does not.
        /// </summary>
        public const int ONE_MEGA_BYTES     = 1000000;

        /// <summary>
        /// The thread and its flag are shared by Startup, ReportStatus and ShutDown; clearing the
        /// flag is the only way the polling loop is told to stop.
        /// </summary>
        private static Thread sm_StatusThread;
        private static bool sm_StatusThreadRunning;

        /// <summary>
        /// Gets the application name.
        /// </summary>
        public static string AppName
        {
            // Name of the assembly that contains this code.
            get { return Assembly.GetExecutingAssembly().GetName().Name; }
        }

        /// <summary>
        /// Gets the path of the .exe file.
        /// </summary>
        public static string ExePathname
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        /// <summary>
        /// Gets the path of the config files.
        /// </summary>
        public static string CfgPathname
        {
            // Evaluated on every access, so each read of Config.Filename repeats the permission
            // check and may create the folder.
            get
            {
                // config files are usually stored in ExePathname.
                // on a new installation, ExePathname write permissions is already granted.
                string cfgPathname = ExePathname;
                // With full control on the executable's folder, that folder is returned unchanged;
                // otherwise the result becomes the common application data folder plus the
                // ValraRel subfolder.
                if (DirectoryUtils.HasPermission(cfgPathname, FileSystemRights.FullControl) == false)
                {
                    cfgPathname = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    bool value; 
                    value = DirectoryUtils.HasPermission(cfgPathname, FileSystemRights.FullControl);
                    value = DirectoryUtils.HasPermission(cfgPathname, FileSystemRights.WriteData);
                    value = DirectoryUtils.HasPermission(cfgPathname, FileSystemRights.AppendData);

                    cfgPathname += Path.DirectorySeparatorChar;
                    cfgPathname += VALRAREL;
                    // The folder is created on first use so the later config and log writes have a
                    // place to go.
                    if (Directory.Exists(cfgPathname) == false)
                    {
                        Directory.CreateDirectory(cfgPathname);
                    }
                }
                return cfgPathname;
            }
        }

        /// <summary>
        /// Stage, Config, CultureInfo and ViewModel are set only by Startup, or by SetLanguage for
        /// CultureInfo, and stay null until then.
        /// </summary>
        public static IStage Stage { get; private set; }

        public static Config Config { get; private set; }

        public static CultureInfo CultureInfo { get; private set; }

        public static ViewModel_Stage ViewModel { get; private set; }

        /// <summary>
        /// This method will be called when the application starts.
        /// </summary>
        public static void Startup()
        {
            // create the config
            Config = Config.Load();
            // Language must be set before the error message so the right translation is chosen;
            // with no config, SetLanguage takes the thread's language.
            SetLanguage();
            if (Config == null)
            {
                string msg;
                switch (CultureInfo.TwoLetterISOLanguageName)
                {
                    case "fr": msg = "Erreur lors du chargement du fichier de configuration.\n"; break;
                    case "en": msg = "Error loading the config file.\n"; break;
                    default:
                        msg = "Error loading the config file.\n";
                        break;
                }
                throw new NullReferenceException(msg);
            }

            // The config's Debug flag is copied to DebugStepper once at startup; later changes to
            // the config do not reach it.
            DebugStepper.Debug = Config.UserConfig.Debug;

            if (Config.UserConfig.Log == true && string.IsNullOrEmpty(Config.UserConfig.LogFilename) == false)
            {
                string filename = Config.UserConfig.LogFilename;
                // Macros such as the default $(CfgDir) are resolved before the file is checked or
                // opened.
                filename = ValraRelUtils.MacroUtils.ResolveMacro(filename);

                FileInfo logFileInfo = new FileInfo(filename);
                // An oversized log only produces a warning; logging still opens the same file.
                if (logFileInfo.Exists && logFileInfo.Length > 1 * ONE_MEGA_BYTES)
                {
                    MessageBox.Show(Properties.Resources.LoggingToFileIsCurrentlyEnabled + "\n\n"
                        + string.Format("{0} [{1}{2}].\n", Properties.Resources.TheLogFileIsNowOver1MB, logFileInfo.Length, Properties.Resources.bytes)
                        + Properties.Resources.PleaseConsiderDisablingLogging + "\n\n"
                        + filename + "\n"
                        , Properties.Resources.Logging
                        , MessageBoxButton.OK
                        , MessageBoxImage.Exclamation
                    );
                }

                // open the log file
                Logger.Open(filename);
            }

            // create Stage (MotionControllerType.Simulation is the default one)
            if (Config.MotionControlConfig == null)
            {
                MessageBox.Show(Properties.Resources.TheMotionControllerIsNotSet + " " + Properties.Resources.PleaseChooseAController + "\n\n"
                    + Properties.Resources.CurrentController + ": " + MotionControllerType.Simulation.GetDescription(),
                    Properties.Resources.Controller ?? "");
                // A missing controller config gets the same notice and dummy stage as an explicit
                // Simulation choice.
                Stage = new Stage_Dummy();
            }
            else
            {
                switch (Config.MotionControlConfig.ControllerType)
                {
                    case MotionControllerType.Simulation:
                        MessageBox.Show(Properties.Resources.TheMotionControllerIsNotSet + " " + Properties.Resources.PleaseChooseAController + "\n\n"
                            + Properties.Resources.CurrentController + ": " + MotionControllerType.Simulation.GetDescription(),
                            Properties.Resources.Controller ?? "");
                        Stage = new Stage_Dummy();
                        break;

                    case MotionControllerType.WMC2A_STEP:
                        Stage = new Stage_WMC2A_STEP();
                        break;

                    case MotionControllerType.WMC2A_BLDC:
                        Stage = new Stage_WMC2A_BLDC();
                        break;

                    case MotionControllerType.TMC_5130a:
                        Stage = new Stage_TMC_5130a();
                        break;

                    default:
                        throw new ExceptionEnum(Config.MotionControlConfig.ControllerType);
                }
            }
            // The view model is built before Init, so it exists even when initialization fails and
            // Startup returns early.
            ViewModel = new ViewModel_Stage(Config, Stage);

            // Only ApplicationException is caught and shown, such as the wrong-controller error
            // raised by Stage_WMC2A_STEP.Init; any other exception leaves Startup.
            try
            {
                Stage.Init();
            }
            catch (ApplicationException e)
            {
                MessageBox.Show(e.Message, Properties.Resources.Initialization, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Without a successful Init no polling thread is started, and ShutDown then skips the
            // thread shutdown because the thread field stays null.
            if (Stage.IsInitialized == false)
            {
                return;
            }
        
            // A period of zero or less turns status polling off.
            if (Config.PollingPeriodMilliSec > 0)
            {
                sm_StatusThread = new Thread(new ParameterizedThreadStart(ReportStatus));
                sm_StatusThread.Name = "StatusThread";
                DebugStepper.IgnoreThread(sm_StatusThread);

                sm_StatusThreadRunning = true;
                // The period is boxed into an object array because ParameterizedThreadStart takes
                // a single object; ReportStatus reads element 0 back and casts it to int.
                object[] parameters = new object[] { Config.PollingPeriodMilliSec };
                sm_StatusThread.Start(parameters);
            }
        }

        public static void SetLanguage()
        {
            // Uses Auto when there is no config yet, as on the error path in Startup.
            LanguageSupported language = Config?.Language ?? LanguageSupported.auto;
            if (language == LanguageSupported.auto)
            {
                CultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;
            }
            else if (language == LanguageSupported.en || language == LanguageSupported.fr)
            {
                // For en or fr the culture is built from the enum name and applied to both
                // cultures of the calling thread only; Auto and any other value only read the
                // current UI culture and leave the thread as it is.
                CultureInfo = new CultureInfo(language.ToString());
                System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo;
                System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo;
            }
            else
            {
                CultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;
            }
        }

        private static void ReportStatus(Object o)
        {
            try
            {
                int periodMilliSec = (int)(o as Array).GetValue(0);
                // Each cycle queries limits, position and encoder, then sleeps, so the default 250
                // ms period gives at most four cycles per second, fewer when the queries take
                // time.
                while (sm_StatusThreadRunning == true)
                {
                    Stage.QueryLimits();
                    Stage.QueryPosition();
                    Stage.QueryEncoder();

                    // sleep
                    Thread.Sleep(periodMilliSec);
                }
            }
            catch (Exception e)
            {
                // Any exception ends the loop and therefore the thread; the message box is shown
                // from that background thread.
                MessageBox.Show(Properties.Resources.Message + ": " + e.Message + "\n\n" + Properties.Resources.StackTrace + ":\n" + e.StackTrace,
                    Properties.Resources.UnhandledException);
            }
        }

        /// <summary>
        /// This method will be called when the thread is about to shut down.
        /// </summary>
        public static void ShutDown()
        {
            // close the thread reporting the status of the stage límits
            if (sm_StatusThread != null)
            {
                // The flag is cleared before Join, and Join may wait up to one full sleep period
                // plus one query cycle.
                sm_StatusThreadRunning = false;
                sm_StatusThread.Join();
                sm_StatusThread = null;
            }

            // The logger and stage are released only after the polling thread has ended, so the
            // loop cannot query a disposed stage.
            Logger.Close();
            Stage.Dispose();
        }
    }

    // Requires System.Xml
    public class XmlTextWriterWithoutSelfClosingTag : XmlTextWriter
    {
        /// <summary>
        /// The file is written as UTF-8.
        /// </summary>
        public XmlTextWriterWithoutSelfClosingTag(string filename)
            : base(filename, System.Text.Encoding.UTF8)
        {
        }

        /// <summary>
        /// Every element end is written as a full closing tag, so an empty element comes out as an
        /// opening tag followed by a closing tag rather than a self-closing tag.
        /// </summary>
        public override void WriteEndElement()
        {
            base.WriteFullEndElement();
        }
    }
}
