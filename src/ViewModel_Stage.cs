namespace ValraRel
{
    /// <summary>
    /// The view model of the main window: the jog steps of the user's configuration (µm).
    /// </summary>
    public class ViewModel_Stage : ViewModel
    {
        public int ViewModel_ConfigStepFine { get; }

        public int ViewModel_ConfigStepMedium { get; }

        public int ViewModel_ConfigStepCoarse { get; }

        /// <summary>
        /// The steps are read once; a change of the user's configuration applies after a restart.
        /// </summary>
        public ViewModel_Stage(Config config, IStage stage)
        {
            ViewModel_ConfigStepFine = config.UserConfig.StepFine;
            ViewModel_ConfigStepMedium = config.UserConfig.StepMedium;
            ViewModel_ConfigStepCoarse = config.UserConfig.StepCoarse;
        }
    }
}
