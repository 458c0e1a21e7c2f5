using System;
using System.Linq;
using System.Windows;

namespace ValraRel
{
    /// <summary>
    /// Class that integrates the EZStepper board to a generic stage interface.
    /// </summary>
    public class Stage_WMC2A_STEP : Stage_ALLMotion
    {
        /// <summary>
        /// acceleration scaling factor as observed empirically on the EZStepper
        ///     MBY = [17 microsteps / pulse / msec] / [0.1 (msec] = 170 full steps/pulses/msec^2
        ///         ACCELERATION_FACTOR = [170 full steps/pulses/msec^2] * [1 pulse / 1048576 microsteps]
        ///         ACCELERATION_FACTOR = 0.00016384
        /// </summary>
        private const double ACCELERATION_FACTOR = 0.00016384;

        /// <summary>
        /// The following tweaks fit with the MBY strain gage
        /// </summary>
        private const int HOMING_TWEAK_USTEPS   = 2048;       // microsteps; Raw
        /// <summary>
        /// Homing constants that go with the MBY strain gage; these are raw values and do not scale
        /// with the configuration.
        /// </summary>
        private const int HOMING_OFFSET_MICRONS = 100;        // microns; Raw

        /// <summary>
        /// Gets the name of the stage.
        /// </summary>
        public override string Name
        {
            // The name comes from the enum description, so it matches the controller type chosen
            // in the configuration.
            get { return MotionControllerType.WMC2A_STEP.GetDescription(); }
        }

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public Stage_WMC2A_STEP()
        {
            // do nothing
        }

        /// <summary>
        /// Initializes the stage.
        /// </summary>
        public override void Init()
        {
            string response;
            Config config = AppManager.Config;
            // This is null if the configured controller is of another type; the command building
            // below then throws instead of sending anything.
            MotionControlConfig_WMC2A_STEP config_WMC2A_STEP = config.MotionControlConfig as MotionControlConfig_WMC2A_STEP;

            // initializes the serial port
            base.Init();

            // check connection
            if (!m_SerialPortWrapper.IsOpen)
            {
                // If the port is not open, IsInitialized stays false, so the start-up code skips
                // the status polling thread.
                return;
            }

            // check system
            response = getFirmwareVersion();                // "R WM EZStepper A02"
            // The reply must name the EZStepper board; any other controller, or no reply, is
            // reported as a wrong controller choice.
            if (string.IsNullOrEmpty(response) || (response.Contains("EZStepper") == false))
            {
                throw new ApplicationException(Properties.Resources.TheControllerIsNotOfType + " : " + Name
                                              + "\n\n" + Properties.Resources.PleaseCheckTheChoiceOfControllerInTheFileMenu);
            }
            IsEnabled  = queryEnabled();
            // A new initialization always requires homing again before moves can rely on
            // positions.
            m_IsHomed  = false;

            // disable error responses
            response = SendCommand("F0R");
            // Each setup step depends on the one before it, so the first error stops
            // initialization and leaves IsInitialized false.
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }

            //// Set the echo response mode to quiet (MotorBoard Only).
            //// Query if it is on or off by sending a q.
            response = SendCommand("ap0R");
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }

            //// Set the drive mode to closed loop with the encoder enabled.
            //// Query if it is on or off by sending a n.
            response = SendCommand("n2R");                        // closed loop (stepper strain gage + encoder)
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }

            //// Set the moving current
            response = SendCommand(string.Format("m{0}R", config_WMC2A_STEP.CurrentMoving));
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }

            //// sets the speed and acceleration       
            setSpeed(config.UserConfig.SpeedNominal);
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }
            // The acceleration is sent last; an error there also leaves IsInitialized false.
            setAcceleration(config.UserConfig.Acceleration);
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }

            IsInitialized = true;
        }

        /// <summary>
        /// Energizes or de-energize the motor coils.
        /// </summary>
        /// <param name="enable">The de-energize command if set to false.</param>
        public override void Enable(bool enable)
        {
            MotionControlConfig_WMC2A_STEP config_WMC2A_STEP = AppManager.Config.MotionControlConfig as MotionControlConfig_WMC2A_STEP;
            // A holding current of 0 de-energizes the coils.
            string command = string.Format("h{0}R", enable == true ? config_WMC2A_STEP.CurrentHolding : 0);

            SendCommand(command);
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }
            IsEnabled = enable;

            if (enable == false)
            {
                // Once the coils are off the stage may drift, so the home reference is no longer
                // trusted.
                IsHomed    = false;
            }
        }

        /// <summary>
        /// Home the stage.
        /// </summary>
        public override void Home()
        {
            try
            {
                preHome();

                home();
            }
            finally
            {
                // Homes at the homing speed, then always restores the nominal speed, even if
                // homing fails or throws.
                postHome();
            }
        }

        protected override void moveAbsolute(int position)
        {
            int usteps          = MicronsToMicroSteps(position);
            // Controller microsteps run opposite to stage microns, so every position and distance
            // sent is negated.
            usteps *= -1;
            string command      = string.Format("A{0}R", usteps);

            executeMovingCommand(command);
        }

        protected override void moveRelative(int distance)
        {
            int usteps = MicronsToMicroSteps(distance);
            usteps *= -1;
            // The sign is encoded as the command letter with a positive count. For example -500
            // usteps becomes "D500R" and +500 becomes "P500R".
            string command = string.Format("{0}{1}R", usteps > 0 ? 'P' : 'D', System.Math.Abs(usteps));
            executeMovingCommand(command);
        }

        protected override void setSpeed(int micronspersec)
        {
            int speed = MicronsToMicroSteps(micronspersec);
            base.setSpeed(speed);
        }

        protected override void setAcceleration(int micronspersec2)
        {
            // The conversion treats µm/s² like microns, then scales it to controller units. With
            // the default 500000 and a 1:1 conversion this gives 500000 × 0.00016384 = 81.92,
            // which rounds to 82.
            double correctedAcceleration = MicronsToMicroSteps(micronspersec2);
            correctedAcceleration *= ACCELERATION_FACTOR;
            // The command takes a magnitude only, so the sign from a negative conversion factor is
            // dropped.
            correctedAcceleration = System.Math.Abs(correctedAcceleration);
            correctedAcceleration = System.Math.Round(correctedAcceleration);
            base.setAcceleration((int)correctedAcceleration);
        }

        protected override int? queryPosition()
        {
            int? usteps = base.queryPosition();
            if (usteps == null)
            {
                return null;
            }
            int microns = MicroStepsToMicrons(usteps.Value);
            // The result is negated to match the reversed direction used in moveAbsolute and
            // moveRelative.
            microns *= -1;

            string message = string.Format("{0} = {1}\n", Properties.Resources.Response, usteps)
                           + string.Format("isready = {0}\n", m_Status.IsReady)
                           + string.Format("error = {0}\n", m_Status.Error)
                           + string.Format("pos[usteps] = {0}\n", usteps)
                           + string.Format("pos[um] = {0}\n", microns)
                           ;

            Logger.AddLine();
            Logger.Log(message);
            // This runs on every poll, so the log grows by one block per polling period.
            DebugStepper.ShowMessage(message);

            return microns;
        }

        protected override Tuple<bool, bool> queryLimits()
        {
            Tuple<bool, bool> limits = base.queryLimits();
            bool rawLowLimit = limits.Item1;
            bool rawHighLimit = limits.Item2;
            // The raw limit flags are active-low and are swapped so that low and high match the
            // reversed axis direction.
            return new Tuple<bool, bool>(!rawHighLimit, !rawLowLimit);
        }

        private void preHome()
        {
            Config config = AppManager.Config;

            setSpeed(config.UserConfig.SpeedHoming);
        }

        private void postHome()
        {
            Config config = AppManager.Config;

            setSpeed(config.UserConfig.SpeedNominal);
        }

        /// <summary>
        /// The EZStepper doesn't feature crossing-over of the HOME as the MMC microcontroller (EZHR17EN2 board).
        /// Therefore the following method is quite important.
        /// </summary>
        private void home()
        {
            Config config = AppManager.Config;
            MotionControlConfig_WMC2A_STEP config_WMC2A_STEP = config.MotionControlConfig as MotionControlConfig_WMC2A_STEP;

            try
            {
                // These flags are set before any motion, so the finally block reports a failure on
                // every early return.
                IsHomed = false;
                IsEnabled = true;
                IsMoving = true;

                //// set the drive mode to closed loop with the encoder engaged
                SendCommand("n2R");                                          // closed loop (stepper strain gage + encoder)
                if (m_Status.Error != ErrorType.None)
                {
                    return;
                }

                //// moves away from the strain gage / index mark
                int fullstep = config_WMC2A_STEP.MicroStep * config_WMC2A_STEP.StepAngle;
                // Backs off by 15 full steps plus a fixed tweak. For example, with MicroStep 256
                // and StepAngle 1, this is 2048 + 15 × 256 = 5888 usteps.
                int usteps = HOMING_TWEAK_USTEPS + (15 * fullstep);       // moves away from _M4 (counterclockwise / moves right / decreases)
                executeMovingCommand(string.Format("P{0}R", usteps));
                if (m_Status.Error != ErrorType.None)
                {
                    return;
                }
                // IsMoving cleared during the move means it was interrupted, and homing is
                // abandoned.
                if (!IsMoving)
                {
                    return;
                }

                //// encoder detection
                HomingMethod homingMethod = config.UserConfig.HomingMethod;
                // Index homing needs an encoder; without one, the current position is used as zero
                // instead.
                if (homingMethod == HomingMethod.LimitThenIndex && config.Encoder == null)
                {
                    homingMethod = HomingMethod.Limit;     // fall back
                }
                switch (homingMethod)
                {
                    case HomingMethod.LimitThenIndex:
                        SendCommand("N2R");                             // closed loop (encoder only)
                        if (m_Status.Error != ErrorType.None)
                        {
                            return;
                        }

                        fullstep = config_WMC2A_STEP.MicroStep * config_WMC2A_STEP.StepAngle;
                        usteps = HOMING_TWEAK_USTEPS + (15 * fullstep);   // moves away from _M4 (counterclockwise / moves right / decreases)
                        // This searches for the encoder index over the same back-off distance.
                        executeMovingCommand(string.Format("Z{0}R", usteps));
                        if (m_Status.Error != ErrorType.None)
                        {
                            return;
                        }
                        if (!IsMoving)
                        {
                            return;
                        }
                        if (m_Status.Error != ErrorType.None)
                        {
                            return;
                        }
                    break;

                    default:// HomingMethod.Limit
                        // set the diffuse current as the position reference
                        setPosition(0);
                        if (m_Status.Error != ErrorType.None)
                        {
                            return;
                        }
                        break;
                }

                if (m_Status.Error != ErrorType.None)
                {
                    return;
                }
                IsMoving = false;
                IsHomed = true;
            }
            finally
            {
                // A failed homing ends the motion too.
                IsMoving = false;
                if (IsHomed == false)
                {
                    // Any path that does not reach IsHomed = true shows this message, including
                    // exceptions.
                    MessageBox.Show(Properties.Resources.HomingFailed ?? "");
                }
            }
        }

        private int MicronsToMicroSteps(int microns)
        {
            MotionControlConfig_WMC2A_STEP config_WMC2A_STEP = AppManager.Config.MotionControlConfig as MotionControlConfig_WMC2A_STEP;
            double mechanicalConversion = config_WMC2A_STEP.MechanicalConversion;
            int fullstep = config_WMC2A_STEP.MicroStep * config_WMC2A_STEP.StepAngle;

            // For example, 10 µm with a full step of 256 and MechanicalConversion 1 gives 2560
            // usteps. Convert.ToInt32 throws OverflowException on results outside the int range.
            return Convert.ToInt32(Math.Round((double)microns * fullstep / mechanicalConversion));
        }

        private int MicroStepsToMicrons(int usteps)
        {
            MotionControlConfig_WMC2A_STEP config_WMC2A_STEP = AppManager.Config.MotionControlConfig as MotionControlConfig_WMC2A_STEP;
            double mechanicalConversion = config_WMC2A_STEP.MechanicalConversion;
            int fullstep = config_WMC2A_STEP.MicroStep * config_WMC2A_STEP.StepAngle;

            // This is the inverse of MicronsToMicroSteps, so a round trip can lose up to half a
            // micron from rounding.
            return Convert.ToInt32(Math.Round(usteps * mechanicalConversion / fullstep));
        }

        protected override int? MicronsToEncoder(int enc_microns)
        {
            int? enc = base.MicronsToEncoder(enc_microns);
            if (enc == null)
            {
                return null;
            }
            // The encoder count is negated to match the reversed axis, the same as positions.
            return enc * -1;
        }

        protected override int? EncoderToMicrons(int enc_raw)
        {
            int? enc = base.EncoderToMicrons(enc_raw);
            if (enc == null)
            {
                return null;
            }
            return enc * -1;
        }
    }
}
