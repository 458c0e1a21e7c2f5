/*
 * Main window code-behind: menu handlers replace or edit parts of the shared AppManager.Config
 * through modal dialogs, and button handlers send commands to AppManager.Stage. Every config
 * handler keeps the same order: check a precondition, open a picker or property editor, ask for
 * confirmation, then write into AppManager.Config and call Save. A Cancel at any prompt returns
 * before anything is changed or saved. The saved changes are not applied to the running stage
 * here, so the prompts tell the user to restart. Motion and homing commands run on thread-pool
 * tasks, while Stop, the queries and Enable run directly on the UI thread.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ValraRel.Properties;

namespace ValraRel
{
    //-----------------------------------------------------------------
    #region Window_Main
    /// <summary>
    /// Interaction logic for Window_Main.xaml
    /// </summary>
    public partial class Window_Main : Window
    {
        public Window_Main()
        {
            // The view model is assigned before InitializeComponent, so the bindings created while
            // the XAML loads already have the shared view model as their source.
            DataContext = AppManager.ViewModel;
            InitializeComponent();
        }

        //-----------------------------------------------------------------
        #region Window callbacks

        // MenuItem Callbacks:

        private void MenuItem_ChooseController_Click(object sender, RoutedEventArgs e)
        {
            // One caption is reused for every message box in this flow so the prompts read as one
            // dialog sequence.
            string caption = ValraRel.Properties.Resources.ChooseTheController;

            // Ask for confirmation only if a config already exists
            if (AppManager.Config.MotionControlConfig != null)
            {
                // This first warning appears only when a controller config exists. With none, the
                // flow goes straight to the picker, since there is nothing to lose.
                MessageBoxResult result =
                    MessageBox.Show((
                        ValraRel.Properties.Resources.YouAreAboutToChooseANewMotorController + " " +
                        ValraRel.Properties.Resources.TheCurrentConfigurationAndAssociatedParametersWillBeDeleted + "\n\n" +
                        ValraRel.Properties.Resources.CurrentController + ": " + AppManager.Config.MotionControlConfig.ControllerType.GetDescription()),
                        caption, MessageBoxButton.OKCancel);

                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            // Pick the Controller from the list

            FormComboBox form;
            // With no config, the picker opens on Simulation. Otherwise it opens on the controller
            // that is currently configured.
            if (AppManager.Config.MotionControlConfig == null)
            {
                form = new FormComboBox(typeof(MotionControllerType), (int)MotionControllerType.Simulation,
                    ValraRel.Properties.Resources.ChooseTheController);
            }
            else
            {
                form = new FormComboBox(AppManager.Config.MotionControlConfig.ControllerType,
                    ValraRel.Properties.Resources.ChooseTheController);
            }

            form.ShowDialog();
            // Only a DialogResult equal to false aborts. The selected item is read only after the
            // picker has closed.
            if (form.DialogResult == false)
            {
                return;
            }

            // The picker's selection is cast back to the enum it was built from.
            MotionControllerType controllerType = (MotionControllerType)form.SelectedItem;

            // When a config exists, this second warning names the new type. That makes three
            // prompts in total, compared with one when no config exists yet.
            if (AppManager.Config.MotionControlConfig != null)
            {
                MessageBoxResult result =
                    MessageBox.Show((
                        ValraRel.Properties.Resources.ANewConfigurationWillNowBeCreated + " " +
                        ValraRel.Properties.Resources.TheCurrentConfigurationAndAssociatedParametersWillBeDeleted + "\n\n" +
                        ValraRel.Properties.Resources.NewConfiguration + ": " + controllerType.GetDescription()),
                        caption, MessageBoxButton.OKCancel);

                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            if (MessageBox.Show((ValraRel.Properties.Resources.ClickOKToSaveChanges + " " +
                ValraRel.Properties.Resources.CloseAndRetartTheApplicationForChangesToTakeEffect),
                caption, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
            {
                return;
            }

            // Create new config based on controller type, according to the casting of the MotionConfigs

            MotionControlConfig motionControlConfig;
            // Simulation is stored as a null config rather than as an object. This is why the edit
            // handlers below treat a null config and Simulation as the same case.
            switch (controllerType)
            {
                case MotionControllerType.Simulation:
                    motionControlConfig = null;
                    break;
                case MotionControllerType.WMC2A_STEP:
                    motionControlConfig = new MotionControlConfig_WMC2A_STEP();
                    break;
                case MotionControllerType.WMC2A_BLDC:
                    motionControlConfig = new MotionControlConfig_WMC2A_BLDC();
                    break;
                case MotionControllerType.TMC_5130a:
                    motionControlConfig = new MotionControlConfig_TMC_5130a();
                    break;
                default:
                    // Any enum value without a case here throws, so adding a MotionControllerType
                    // member needs a matching config class and case.
                    throw new ExceptionEnum(controllerType);
            }

            // The old config object and all its parameters are replaced as a whole. The new one
            // starts with whatever its constructor sets.
            AppManager.Config.MotionControlConfig = motionControlConfig;
            // Only the stored config is saved. The stage already running keeps its old controller
            // until the application restarts.
            AppManager.Config.Save();
        }

        /// <summary>
        /// Follows the same prompt, pick, confirm and replace sequence as the controller handler,
        /// with EncoderType.None mapped to a null Encoder.
        /// </summary>
        private void MenuItem_ChooseEncoder_Click(object sender, RoutedEventArgs e)
        {
             string caption = ValraRel.Properties.Resources.ChooseTheEncoder;

            // Ask for confirmation only if an encoder config already exists
            if (AppManager.Config.Encoder != null)
            {
                MessageBoxResult result =
                    MessageBox.Show((
                        ValraRel.Properties.Resources.YouAreAboutToChooseANewEncoder + " " +
                        ValraRel.Properties.Resources.TheCurrentConfigurationAndAssociatedParametersWillBeDeleted + "\n\n" +
                        ValraRel.Properties.Resources.CurrentEncoder + ": " + AppManager.Config.Encoder.EncoderType.GetDescription()),
                        caption, MessageBoxButton.OKCancel);

                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            // Pick the Encoder from the list

            FormComboBox form;
            if (AppManager.Config.Encoder == null)
            {
                // With no encoder configured, the picker opens on None.
                form = new FormComboBox(typeof(EncoderType), (int)EncoderType.None,
                    ValraRel.Properties.Resources.ChooseTheEncoder);
            }
            else
            {
                form = new FormComboBox(AppManager.Config.Encoder.EncoderType,
                    ValraRel.Properties.Resources.ChooseTheEncoder);
            }

            form.ShowDialog();
            if (form.DialogResult == false)
            {
                return;
            }

            EncoderType encoderType = (EncoderType)form.SelectedItem;

            if (AppManager.Config.Encoder != null)
            {
                MessageBoxResult result =
                    MessageBox.Show((
                        ValraRel.Properties.Resources.ANewConfigurationWillNowBeCreated + " " +
                        ValraRel.Properties.Resources.TheCurrentConfigurationAndAssociatedParametersWillBeDeleted + "\n\n" +
                        ValraRel.Properties.Resources.NewConfiguration + ": " + encoderType.GetDescription()),
                        caption, MessageBoxButton.OKCancel);

                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            if (MessageBox.Show((ValraRel.Properties.Resources.ClickOKToSaveChanges + " " +
                ValraRel.Properties.Resources.CloseAndRetartTheApplicationForChangesToTakeEffect),
                caption, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
            {
                return;
            }

            // Create new config based on encoder type

            Encoder encoderConfig;
            switch (encoderType)
            {
                case EncoderType.None:
                    encoderConfig = null;
                    break;
                case EncoderType.Rotary:
                    encoderConfig = new EncoderRotary();
                    break;
                case EncoderType.Linear:
                    encoderConfig = new EncoderLinear();
                    break;
                default:
                    // A new EncoderType member needs its own case here, otherwise choosing it
                    // throws.
                    throw new ExceptionEnum(encoderType);
            }

            // Assigning null for None removes any encoder config, and the edit-encoder handler
            // then refuses to open.
            AppManager.Config.Encoder = encoderConfig;
            AppManager.Config.Save();
        }

        //-----------------------------------------------------------------------------

        private void MenuItem_EditMotorConfig_Click(object sender, RoutedEventArgs e)
        {
            // Motor parameters can be edited only when a real controller config exists. A null
            // config and Simulation are rejected alike.
            string caption = ValraRel.Properties.Resources.MotorConfiguration;

            // Controller Type must be set
            if (AppManager.Config.MotionControlConfig == null ||
                AppManager.Config.MotionControlConfig.ControllerType == MotionControllerType.Simulation)
            {
                // The message always reports Simulation as the current controller, because both
                // rejected cases mean simulation.
                MessageBox.Show((
                    ValraRel.Properties.Resources.TheMotionControllerIsNotSet + " " +
                    ValraRel.Properties.Resources.PleaseChooseAController + "\n\n" +
                    ValraRel.Properties.Resources.CurrentController + ": " + MotionControllerType.Simulation.GetDescription()),
                    ValraRel.Properties.Resources.Controller);
                return;
            }

            // Edit Motor configs

            Window_ObjectPropertiesEditor form = new Window_ObjectPropertiesEditor();
            // The editor is given the live config object, so the dialog shows the values that are
            // currently stored.
            form.SetObject(AppManager.Config.MotionControlConfig);
            form.ShowDialog();
            // Closing the editor with a false result discards the edits before any confirmation is
            // asked.
            if (form.DialogResult == false)
            {
                return;
            }

            // Confirm properties change

            MessageBoxResult result = MessageBox.Show((ValraRel.Properties.Resources.ClickOKToSaveChanges + " " +
                ValraRel.Properties.Resources.CloseAndRetartTheApplicationForChangesToTakeEffect),
                caption, MessageBoxButton.OKCancel);

            if (result == MessageBoxResult.Cancel)
            {
                return;
            }

            // Update config from form values

            form.SetPropertiesToObject(AppManager.Config.MotionControlConfig);
            // Edited values are copied back with SetPropertiesToObject only after the user
            // confirms. Save then writes the whole configuration.
            AppManager.Config.Save();
        }

        //-----------------------------------------------------------------------------

        private void MenuItem_EditEncoderConfig_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the motor editor, this handler checks only that an Encoder object exists,
            // with no check of the controller type.
            string caption = ValraRel.Properties.Resources.EncoderConfiguration;

            // Encoder Type must be set
            if (AppManager.Config.Encoder == null)
            {
                // A None choice leaves Encoder null, and that case ends up here.
                MessageBox.Show((
                    ValraRel.Properties.Resources.ThereIsNoEncoderCfg + " " +
                    ValraRel.Properties.Resources.PleaseChooseAnEncoder),
                    caption);
                return;
            }

            // Edit Encoder configs

            Window_ObjectPropertiesEditor form = new Window_ObjectPropertiesEditor();
            // The editor works on the current encoder object of whatever concrete class the
            // chooser created.
            form.SetObject(AppManager.Config.Encoder);
            form.ShowDialog();
            if (form.DialogResult == false)
            {
                return;
            }

            // Confirm properties change

            MessageBoxResult result = MessageBox.Show((ValraRel.Properties.Resources.ClickOKToSaveChanges + " " +
                ValraRel.Properties.Resources.CloseAndRetartTheApplicationForChangesToTakeEffect),
                caption, MessageBoxButton.OKCancel);

            if (result == MessageBoxResult.Cancel)
            {
                return;
            }

            // Update config from form values

            form.SetPropertiesToObject(AppManager.Config.Encoder);
            // As with the motor settings, the values are written back only after confirmation and
            // are then saved.
            AppManager.Config.Save();
        }

        //-----------------------------------------------------------------------------

        private void MenuItem_EditSerialPortConfig_Click(object sender, RoutedEventArgs e)
        {
            string caption = ValraRel.Properties.Resources.SerialPortConfig;

            // Serial settings belong to the controller config, so the same null-or-Simulation rule
            // as the motor editor applies.
            if (AppManager.Config.MotionControlConfig == null ||
                AppManager.Config.MotionControlConfig.ControllerType == MotionControllerType.Simulation)
            {
                MessageBox.Show((
                    ValraRel.Properties.Resources.TheMotionControllerIsNotSet + " " +
                    ValraRel.Properties.Resources.PleaseChooseAController + "\n\n" +
                    ValraRel.Properties.Resources.CurrentController + ": " + MotionControllerType.Simulation.GetDescription()),
                    ValraRel.Properties.Resources.Controller);
                return;
            }

            // The cast requires the controller config to derive from MotionControlConfig_Serial. A
            // config class that does not derive from it throws InvalidCastException here.
            SerialConfig serialConfig = ((MotionControlConfig_Serial)AppManager.Config.MotionControlConfig).SerialConfig;
            if (serialConfig == null)
            {
                // A serial controller config without a SerialConfig stops the handler with an
                // exception instead of opening an empty editor.
                throw new ApplicationException();
            }

            // Edit serial port configs

            Window_ObjectPropertiesEditor form = new Window_ObjectPropertiesEditor();
            // Only the nested SerialPortConfig is edited, not the surrounding SerialConfig object.
            form.SetObject(serialConfig.SerialPortConfig);
            form.ShowDialog();
            if (form.DialogResult == false)
            {
                return;
            }

            // Confirm properties change

            MessageBoxResult result = MessageBox.Show((ValraRel.Properties.Resources.ClickOKToSaveChanges + " " +
                ValraRel.Properties.Resources.CloseAndRetartTheApplicationForChangesToTakeEffect),
                caption, MessageBoxButton.OKCancel);

            if (result == MessageBoxResult.Cancel)
            {
                return;
            }

            // Update config from form values

            form.SetPropertiesToObject(serialConfig.SerialPortConfig);
            // Save persists the whole AppManager.Config, including the nested serial port settings
            // just written.
            AppManager.Config.Save();
        }

        //-----------------------------------------------------------------------------

        private void MenuItem_EditUserConfig_Click(object sender, RoutedEventArgs e)
        {
            // User settings have no precondition, so the editor opens on whatever UserConfig
            // currently holds.
            string caption = ValraRel.Properties.Resources.UserConfiguration;

            // Edit user configs

            Window_ObjectPropertiesEditor form = new Window_ObjectPropertiesEditor();
            form.SetObject(AppManager.Config.UserConfig);
            form.ShowDialog();
            if (form.DialogResult == false)
            {
                return;
            }

            // Confirm properties change

            MessageBoxResult result = MessageBox.Show((ValraRel.Properties.Resources.ClickOKToSaveChanges + " " +
                ValraRel.Properties.Resources.CloseAndRetartTheApplicationForChangesToTakeEffect),
                caption, MessageBoxButton.OKCancel);

            if (result == MessageBoxResult.Cancel)
            {
                return;
            }

            // Update config from form values

            form.SetPropertiesToObject(AppManager.Config.UserConfig);
            AppManager.Config.Save();
        }

        //-----------------------------------------------------------------------------

        private void MenuItem_EditPositions_Click(object sender, RoutedEventArgs e)
        {
            string caption = ValraRel.Properties.Resources.Positions;

            // Edit positions

            Window_ListPropertiesEditor form = new Window_ListPropertiesEditor();
            // Positions is edited as a list through the list editor, which has its own SetList and
            // SetPropertiesToList pair.
            form.SetList(AppManager.Config.Positions);
            form.ShowDialog();
            if (form.DialogResult == false)
            {
                return;
            }

            // Confirm properties change

            MessageBoxResult result = MessageBox.Show((ValraRel.Properties.Resources.ClickOKToSaveChanges + " " +
                ValraRel.Properties.Resources.CloseAndRetartTheApplicationForChangesToTakeEffect),
                caption, MessageBoxButton.OKCancel);

            if (result == MessageBoxResult.Cancel)
            {
                return;
            }

            // Update config from form values

            form.SetPropertiesToList(AppManager.Config.Positions);
            // The list values are copied back into AppManager.Config.Positions only after
            // confirmation, and are then saved.
            AppManager.Config.Save();
        }

        //-----------------------------------------------------------------------------

        private void MenuItem_EditLanguage_Click(object sender, RoutedEventArgs e)
        {
            string caption = ValraRel.Properties.Resources.Language;

            // The picker is built from the current language value, so it opens on the active
            // choice.
            FormComboBox form = new FormComboBox(AppManager.Config.Language,
                ValraRel.Properties.Resources.Language);
            form.ShowDialog();
            if (form.DialogResult == false)
            {
                return;
            }

            if ((MessageBox.Show((ValraRel.Properties.Resources.ClickOKToSaveChanges + " " +
                ValraRel.Properties.Resources.CloseAndRetartTheApplicationForChangesToTakeEffect),
                caption, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel))
            {
                return;
            }

            // The language is assigned only after both the picker and the confirmation have been
            // accepted.
            AppManager.Config.Language = (LanguageSupported)form.SelectedItem;

            // The new language is stored, and the restart prompt above tells the user it takes
            // effect on the next start.
            AppManager.Config.Save();
        }

        //-----------------------------------------------------------------------------

        private void MenuItem_Exit_Click(object sender, RoutedEventArgs e)
        {
            // Shutdown ends the application without saving, but every config change is already
            // saved by its own handler.
            System.Windows.Application.Current.Shutdown();
        }

        //-----------------------------------------------------------------------------

        private void MenuItem_About_Click(object sender, RoutedEventArgs e)
        {
            string caption = ValraRel.Properties.Resources.About;

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var assemblyName = assembly.GetName();
            MessageBox.Show(String.Format("{0} - version {1}", assemblyName.Name, assemblyName.Version), caption);
        }

        #endregion

        //-----------------------------------------------------------------
        #region Button Callbacks 

        // Buttons Callbacks:

        private void Btn_Home_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Homing runs on a thread-pool task so the window stays responsive. Exceptions thrown
            // inside the task are not observed by this handler.
            Task taskHome = new Task(AppManager.Stage.Home);
            taskHome.Start();
        }

        private void Btn_STOP_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Stop runs directly on the UI thread. Because Home and the moves run on pool tasks,
            // Stop can be issued while one of them is still in progress.
            AppManager.Stage.Stop();
        }

        private void Button_Position_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The position query runs synchronously on the UI thread, unlike the move and home
            // commands.
            AppManager.Stage.QueryPosition();
        }

        private void Button_Encoder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The encoder query also runs synchronously on the UI thread.
            AppManager.Stage.QueryEncoder();
        }

        private void Button_Limits_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The limits query runs synchronously on the UI thread as well.
            AppManager.Stage.QueryLimits();
        }

        private void Button_Disable_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Disable is sent immediately, without checking the current enable state.
            AppManager.Stage.Enable(false);
        }

        private void Button_Enable_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Enable is sent immediately, without checking the current enable state.
            AppManager.Stage.Enable(true);
        }

        private void Button_Enable_Toggle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // IsEnabled is nullable, and null means the enable state is unknown.
            bool? isEnabled = AppManager.Stage.IsEnabled;
            if (isEnabled == null)
            {
                // An unknown state throws instead of guessing a direction for the toggle.
                throw new ExceptionFormattable("Failed in Button_Enable_Toggle_Click: undefined state");
            }
            else
            {
                // The stage is set to the opposite of the known state. For example, true sends
                // Enable(false).
                bool newIsEnabled = !((bool)isEnabled);
                AppManager.Stage.Enable(newIsEnabled);
            }
        }

        private void Button_LargeMoveBackward_Click(object sender, RoutedEventArgs e)
        {
            // The step is read on the UI thread when the button is clicked, and the lambda
            // captures that value. Backward moves negate it, so a coarse step of 10 sends
            // MoveRelative(-10).
            var step = AppManager.ViewModel.ViewModel_ConfigStepCoarse;
            Task.Run(() =>
            {
                AppManager.Stage.MoveRelative(-step);
            });
        }

        private void Button_MediumMoveBackward_Click(object sender, RoutedEventArgs e)
        {
            // The medium step is captured at click time and negated for a backward move.
            var step = AppManager.ViewModel.ViewModel_ConfigStepMedium;
            Task.Run(() =>
            {
                AppManager.Stage.MoveRelative(-step);
            });
        }

        private void Button_SmallMoveBackward_Click(object sender, RoutedEventArgs e)
        {
            // The fine step is captured at click time and negated for a backward move.
            var step = AppManager.ViewModel.ViewModel_ConfigStepFine;
            Task.Run(() =>
            {
                AppManager.Stage.MoveRelative(-step);
            });
        }

        private void Button_SmallMoveForward_Click(object sender, RoutedEventArgs e)
        {
            // Forward moves pass the captured fine step unchanged. For example, a step of 0.5
            // sends MoveRelative(0.5).
            var step = AppManager.ViewModel.ViewModel_ConfigStepFine;
            Task.Run(() =>
            {
                AppManager.Stage.MoveRelative(step);
            });
        }

        private void Button_MediumMoveForward_Click(object sender, RoutedEventArgs e)
        {
            // The medium step is passed unchanged for a forward move.
            var step = AppManager.ViewModel.ViewModel_ConfigStepMedium;
            Task.Run(() =>
            {
                AppManager.Stage.MoveRelative(step);
            });
        }

        private void Button_LargeMoveForward_Click(object sender, RoutedEventArgs e)
        {
            // The coarse step is passed unchanged for a forward move. Each click starts its own
            // task, so fast repeated clicks can send overlapping MoveRelative calls.
            var step = AppManager.ViewModel.ViewModel_ConfigStepCoarse;
            Task.Run(() =>
            {
                AppManager.Stage.MoveRelative(step);
            });
        }

        #endregion

        //-----------------------------------------------------------------
    }
    #endregion
}
