using System;

namespace ValraRel
{
    /// <summary>
    /// The view model of the main window: the jog steps of the user's configuration (µm) and the
    /// stage's state as its events report it.
    /// </summary>
    public class ViewModel_Stage : ViewModel
    {
        public int ViewModel_ConfigStepFine { get; }

        public int ViewModel_ConfigStepMedium { get; }

        public int ViewModel_ConfigStepCoarse { get; }

        #region Stage state
        private bool? m_IsEnabled;
        public bool? ViewModel_IsEnabled
        {
            get { return m_IsEnabled; }
            set { m_IsEnabled = value; OnPropertyChanged(nameof(ViewModel_IsEnabled)); }
        }

        private bool? m_IsHomed;
        public bool? ViewModel_IsHomed
        {
            get { return m_IsHomed; }
            set { m_IsHomed = value; OnPropertyChanged(nameof(ViewModel_IsHomed)); }
        }

        private int? m_Position;
        /// <summary>
        /// The position in µm, null when unknown.
        /// </summary>
        public int? ViewModel_Position
        {
            get { return m_Position; }
            set { m_Position = value; OnPropertyChanged(nameof(ViewModel_Position)); }
        }

        private int? m_Encoder;
        /// <summary>
        /// The encoder's reading in µm, null when there is none.
        /// </summary>
        public int? ViewModel_Encoder
        {
            get { return m_Encoder; }
            set { m_Encoder = value; OnPropertyChanged(nameof(ViewModel_Encoder)); }
        }

        private Tuple<bool, bool> m_Limits;
        /// <summary>
        /// The low and high limit switches.
        /// </summary>
        public Tuple<bool, bool> ViewModel_Limits
        {
            get { return m_Limits; }
            set { m_Limits = value; OnPropertyChanged(nameof(ViewModel_Limits)); }
        }
        #endregion//Stage state

        /// <summary>
        /// The steps are read once; a change of the user's configuration applies after a restart.
        /// </summary>
        public ViewModel_Stage(Config config, IStage stage)
        {
            ViewModel_ConfigStepFine = config.UserConfig.StepFine;
            ViewModel_ConfigStepMedium = config.UserConfig.StepMedium;
            ViewModel_ConfigStepCoarse = config.UserConfig.StepCoarse;

            stage.OnEnabledChanged += enabled => ViewModel_IsEnabled = enabled;
            stage.OnHomedChanged += homed => ViewModel_IsHomed = homed;
            stage.OnPositionChanged += position => ViewModel_Position = position;
            stage.OnEncoderChanged += encoder => ViewModel_Encoder = encoder;
            stage.OnLimitsChanged += limits => ViewModel_Limits = limits;
        }
    }
}
