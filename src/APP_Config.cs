using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Xaml;
using System.Xml;
using System.Xml.Serialization;
using ValraRel.ValraRelUtils;

namespace ValraRel
{
    /// <summary>
    /// This class defines a user's configuration parameters.
    /// </summary>
    [Serializable]
    public class UserConfig
    {
        /// <summary>
        /// Gets or sets the user's homing method.
        /// </summary>
        [DisplayName("HomingMethod")]
        public HomingMethod HomingMethod { get; set; }

        /// <summary>
        /// Gets or sets the system speed when homing (µm/sec)
        /// </summary>
        [DisplayName("SpeedHoming")]
        public int SpeedHoming { get; set; } = 500;

        /// <summary>
        /// Gets or sets the nominal system speed (µm/sec)
        /// </summary>
        [DisplayName("SpeedNominal")]
        public int SpeedNominal { get; set; } = 2000;

        /// <summary>
        /// Gets or sets the acceleration (µm/sec2)
        /// </summary>
        [DisplayName("Acceleration")]
        public int Acceleration { get; set; } = 500000;

        /// <summary>
        /// Gets or sets the translation step (µm).
        /// </summary>
        [DisplayName("StepFine")]
        public int StepFine { get; set; } = 10;

        /// <summary>
        /// Gets or sets the translation step (µm).
        /// </summary>
        [DisplayName("StepMedium")]
        public int StepMedium { get; set; } = 100;

        /// <summary>
        /// Gets or sets the translation step (µm).
        /// </summary>
        [DisplayName("StepCoarse")]
        public int StepCoarse { get; set; } = 1000;

        /// <summary>
        /// Activates/Desactivates a stage simulator where commands are checked.
        /// When checked, a dialog box displays all the received commands.
        /// </summary>
        [DisplayName("Debug"), Description("ActivateDesactivateTheDebugOption")]
        public bool Debug { get; set; }

        /// <summary>
        /// Activates/Desactivates the logging of commands in a log file.
        /// </summary>
        [DisplayName("Log"), Description("ActivateDesactivateTheLoggingOption")]
        public bool Log { get; set; }

        /// <summary>
        /// Gets or sets the name of the log file.
        /// </summary>
        [DisplayName("LogFilename")]
        public string LogFilename { get; set; } = "$(CfgDir)\\Log\\Log.txt";

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public UserConfig()
        {
        }

        /// <summary>
        /// Gets a string representation of this instance.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Shows a localized caption instead of the field values, for example in a property
            // grid.
            return Properties.Resources.UserConfiguration;
        }
    }

    /// <summary>
    /// Represents the configuration class used to configure ValraRel's user interface.
    /// Supports XML ans Soap Serialization.
    /// </summary>
    [Serializable]
    public class Config
    {
        /// <summary>
        /// The file lives in CfgPathname, which may fall back to the common application data
        /// folder.
        /// </summary>
        private const string CONFIG_FILENAME = "WMzStageDemoConfig.xml";

        /// <summary>
        /// Gets the path of the config file.
        /// </summary>
        public static string Filename
        {
            get { return AppManager.CfgPathname + Path.DirectorySeparatorChar + CONFIG_FILENAME; }
        }

        /// <summary>
        /// Gets or specifies the user interface language.
        /// </summary>
        public LanguageSupported Language { get; set; }

        /// <summary>
        /// Gets or specifies the status polling period in milliseconds.
        /// </summary>
        public int PollingPeriodMilliSec { get; set; } = 250;

        /// <summary>
        /// Defaults to simulation, so a new file without a controller choice starts the dummy
        /// stage.
        /// </summary>
        public MotionControlConfig MotionControlConfig { get; set; } = new MotionControlConfig_Simulation();

        private Encoder m_Encoder;

        /// <summary>
        /// Gets or specifies the parameters of the optional encoder.
        /// </summary>
        [DisplayName("Encoder")]
        public Encoder Encoder
        {
            get { return m_Encoder; }
            set { m_Encoder = value; }
        }

        private UserConfig m_UserConfig = new UserConfig();

        /// <summary>
        /// Gets or sets the user's configuration data.
        /// </summary>
        public UserConfig UserConfig
        {
            get { return m_UserConfig; }
            set { m_UserConfig = value; }
        }

        private List<Position> m_Positions = new List<Position>();

        /// <summary>
        /// Gets or sets the stored positions.
        /// </summary>
        [DisplayName("Positions")]
        public List<Position> Positions
        {
            get { return m_Positions; }
            set { m_Positions = value; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public Config()
        {
            // When a file already exists, the serializer fills Positions from it, so the default
            // zero position is added only for a new file. Without this check it would appear twice
            // after loading.
            if (File.Exists(Config.Filename))
            {
                return;
            }

            Positions.Add(new Position(Properties.Resources.Zero + " [µm]", 0));
        }

        /// <summary>
        /// Prepare object for serialization.
        /// </summary>
        private void preSerialize()
        {
            // This method is called immediately before serialization
            // so perform any required preprocessing here.

            if (MotionControlConfig == null)
            {
                return;
            }

            MotionControllerType controllerType = MotionControlConfig.ControllerType;
            switch (controllerType)
            {
                case MotionControllerType.Simulation:
                    break;

                case MotionControllerType.WMC2A_STEP:
                case MotionControllerType.WMC2A_BLDC:
                case MotionControllerType.TMC_5130a:
                    // The serial controller types must derive from MotionControlConfig_Serial;
                    // otherwise this cast gives null and the next access throws.
                    SerialConfig serialConfig = (MotionControlConfig as MotionControlConfig_Serial).SerialConfig;
                    if (serialConfig == null)
                    {
                        throw new ApplicationException();
                    }
                    // Delimiters are encoded in place before writing, so the live object holds
                    // encoded values until postDeserialize runs.
                    serialConfig.DelimiterRxStart = DelimiterUtils.SerializationEncode(serialConfig.DelimiterRxStart);
                    for (int i = 0; i < serialConfig.DelimiterRxEnd.Count; i++)
                    {
                        serialConfig.DelimiterRxEnd[i] = DelimiterUtils.SerializationEncode(serialConfig.DelimiterRxEnd[i]);
                    }
                    serialConfig.DelimiterTxStart = DelimiterUtils.SerializationEncode(serialConfig.DelimiterTxStart);
                    serialConfig.DelimiterTxEnd = DelimiterUtils.SerializationEncode(serialConfig.DelimiterTxEnd);
                    break;

                default:
                    // Any new controller type must be added here and in postDeserialize, or saving
                    // it throws.
                    throw new ExceptionEnum(MotionControlConfig.ControllerType);
            }
        }

        /// <summary>
        /// Restore object after deserialization.
        /// </summary>
        private void postDeserialize()
        {
            // This method is called immediately after serialization
            // it that whatever you modified in the pre-serialization method can now be updated back to its "normal" state.

            if (MotionControlConfig == null)
            {
                return;
            }

            MotionControllerType controllerType = MotionControlConfig.ControllerType;
            switch (controllerType)
            {
                case MotionControllerType.Simulation:
                    break; 

                case MotionControllerType.WMC2A_STEP:
                case MotionControllerType.WMC2A_BLDC:
                case MotionControllerType.TMC_5130a:
                    SerialConfig serialConfig = (MotionControlConfig as MotionControlConfig_Serial).SerialConfig;
                    if (serialConfig == null)
                    {
                        throw new ApplicationException();
                    }
                    // This must mirror preSerialize exactly; the decode undoes the encode for
                    // every delimiter field.
                    serialConfig.DelimiterRxStart = DelimiterUtils.SerializationDecode(serialConfig.DelimiterRxStart);
                    for (int i = 0; i < serialConfig.DelimiterRxEnd.Count; i++)
                    {
                        serialConfig.DelimiterRxEnd[i] = DelimiterUtils.SerializationDecode(serialConfig.DelimiterRxEnd[i]);
                    }
                    serialConfig.DelimiterTxStart = DelimiterUtils.SerializationDecode(serialConfig.DelimiterTxStart);
                    serialConfig.DelimiterTxEnd = DelimiterUtils.SerializationDecode(serialConfig.DelimiterTxEnd);
                    break;

                default:
                    throw new ExceptionEnum(MotionControlConfig.ControllerType);
            }
        }

        /// <summary>
        /// Attempts to read the config file and return a deserialized version of it.
        /// </summary>
        /// <returns></returns>
        public static Config Load()
        {
            return Load(Filename);
        }

        /// <summary>
        /// Attempts to load the config file and return a deserialized version of it.
        /// If the file doesn't exits a new config file is generated.
        /// </summary>
        /// <param name="configFilename">Name of the config file.</param>
        /// <returns></returns>
        public static Config Load(string configFilename)
        {
            Config config;

            // The read format must match the one Save writes; XmlWithoutSelfClosingTag falls to
            // the plain XmlSerializer reader.
            if (File.Exists(configFilename))
            {
                switch (sm_XmlFormat)
                {
                    case XmlFormat.Soap:
                        using (FileStream fileStream = new FileStream(configFilename, FileMode.Open))
                        {
                            System.Runtime.Serialization.Formatters.Soap.SoapFormatter soapFormatter = new System.Runtime.Serialization.Formatters.Soap.SoapFormatter();
                            config = soapFormatter.Deserialize(fileStream) as Config;
                        }
                        break;

                    case XmlFormat.Xml:
                    default:
                        using (StreamReader sr = new StreamReader(configFilename))
                        {
                            XmlSerializer xmlSerializer = new XmlSerializer(typeof(Config));
                            config = xmlSerializer.Deserialize(sr) as Config;
                        }
                        break;
                }
            }

            // if the file doesn't exist
            else
            {
                // create a new one
                config = new Config();
                // The new file is written once, then decoded by postDeserialize like a loaded one,
                // which keeps the delimiters symmetric.
                config.Save(configFilename);
            }

            // postprocessing
            if (config != null)
            {
                // A file that deserializes to null skips decoding, and the caller reports the load
                // error.
                config.postDeserialize();
            }

            return config;
        }

        /// <summary>
        /// Attempts to serialize the user configuration (instance) to the specified config file.
        /// </summary>
        public void Save()
        {
            Save(Filename);
        }

        /// <summary>
        /// Attempts to serialize the user configuration to the specified config file.
        /// </summary>
        /// <param name="configFilename">Name of the config file.</param>
        /// <exception cref="IOException"></exception>
        public void Save(string configFilename)
        {
            // Encoding happens outside the try block, so if it throws, the object is not modified
            // by decoding.
            preSerialize();

            try
            {
                switch (sm_XmlFormat)
                {
                    case XmlFormat.Soap:
                        // OpenOrCreate does not truncate the file, so a shorter output leaves old
                        // bytes at the end.
                        using (FileStream fileStream = new FileStream(configFilename, FileMode.OpenOrCreate))
                        {
                            System.Runtime.Serialization.Formatters.Soap.SoapFormatter soapFormatter = new System.Runtime.Serialization.Formatters.Soap.SoapFormatter();
                            soapFormatter.Serialize(fileStream, this);
                        }
                        break;

                    case XmlFormat.XmlWithoutSelfClosingTag:
                        using (XmlTextWriterWithoutSelfClosingTag writer = new XmlTextWriterWithoutSelfClosingTag(configFilename))
                        {
                            writer.Formatting = Formatting.Indented;    // need this for the vertical formatting

                            XmlSerializer xmlSerializer = new XmlSerializer(typeof(Config));
                            xmlSerializer.Serialize(writer, this);
                        }
                        break;

                    case XmlFormat.XmlWithOptions:
                        var settings = new XmlWriterSettings();
                        settings.Indent = true;
                        settings.NewLineHandling = NewLineHandling.None;
                        // This writes only an empty Root element and none of the settings.
                        using (var writer = XmlWriter.Create(configFilename, settings))
                        {
                            writer.WriteStartDocument();
                            writer.WriteComment("generated file");
                            writer.WriteStartElement("Root");
                            writer.WriteFullEndElement();
                            writer.WriteEndDocument();
                        }
                        break;

                    case XmlFormat.Xml:
                    default:
                        using (StreamWriter sw = new StreamWriter(configFilename))
                        {
                            XmlSerializer xmlSerializer = new XmlSerializer(typeof(Config));
                            xmlSerializer.Serialize(sw, this);
                        }
                        break;
                }
            }
            finally
            {
                // Runs even when writing fails, so the in-memory delimiters always return to their
                // decoded form.
                postDeserialize();
            }
        }

        /// <summary>
        /// This choice fixes both the write format and, through the default branch, the read
        /// format.
        /// </summary>
        private static readonly XmlFormat sm_XmlFormat = XmlFormat.XmlWithoutSelfClosingTag;
    }
}
