/*
 * Specializes the serial stage for a controller that works only with an encoder configuration.
 * Init verifies the firmware reply, then sends a fixed sequence of setup commands and stops at the
 * first reply carrying an error. Distances and speeds in microns are converted to encoder counts
 * with the sign reversed, and readings come back through the reverse conversion, so positive
 * micron moves become negative counts. Homing runs a long positive-count move and a zero
 * redefinition, with a switch to homing speed before and a restore of nominal speed after. The
 * limit inputs are swapped and inverted before they reach the base class.
 */
using System;
using System.Windows;

namespace ValraRel
{
    public class Stage_WMC2A_BLDC : Stage_ALLMotion
    {
        #region Constants
        /// <summary>
        /// measured with a stage
        /// </summary>
        private const double SPEED_FACTOR = 32.768;
        /// <summary>
        /// measured with a stage
        /// </summary>
        private const double ACCELERATION_FACTOR = 0.016384;
        #endregion

        public override string Name
        {
            get
            {
                return MotionControllerType.WMC2A_BLDC.GetDescription();
            }
        }

        public Stage_WMC2A_BLDC()
        {
        }

        public override void Init()
        {
            var settings = AppManager.Config;
            var motionControlConfig = (MotionControlConfig_WMC2A_BLDC)settings.MotionControlConfig;

            // Base Init resets IsInitialized and reopens the port. Only the final step here sets
            // it true, so any early return leaves the stage uninitialized.
            base.Init();
            if (!m_SerialPortWrapper.IsOpen)
            {
                return;
            }

            // Every unit conversion in this class needs the encoder settings, so the stage refuses
            // to initialize without them.
            if (settings.Encoder == null)
            {
                MessageBox.Show(Properties.Resources.TheControllerRequiresAnEncoderForTheServoLoop
                    + "\n\n" + Properties.Resources.CurrentController + ": "
                    + AppManager.Config.MotionControlConfig.ControllerType.GetDescription(),
                    Properties.Resources.Initialization,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                IsInitialized = false;
                return;
            }

            string str = getFirmwareVersion();
            // The firmware reply must contain EZSV; a null or empty reply also fails this check.
            if (string.IsNullOrEmpty(str) || !str.Contains("EZSV"))
            {
                MessageBox.Show(Properties.Resources.TheControllerIsNotOfType + " : " + Name +
                    "\n\n" + Properties.Resources.PleaseCheckTheChoiceOfControllerInTheFileMenu,
                    Properties.Resources.Initialization,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return;
            }

            // The motor is disabled before configuration, which also clears the homed state when
            // the command succeeds.
            Enable(false);

            str = SendCommand("ap0R");
            // Each setup command is checked through m_Status, which SendCommand has just replaced.
            // The first error ends Init with IsInitialized still false.
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }

            //encoder resolution
            str = SendCommand("n2R");
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }

            // moving direction
            str = SendCommand(String.Format("m{0}R", motionControlConfig.CurrentMoving));
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }

            // time constant
            str = SendCommand("u1000R");
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }

            // PID
            str = SendCommand(String.Format("w{0}x{1}y{2}R", motionControlConfig.GainProportional, motionControlConfig.GainIntegral, motionControlConfig.GainDerivative));
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }

            // These read back the three gains; their replies go only to the log that SendCommand
            // writes.
            str = SendCommand("?wR");
            str = SendCommand("?xR");
            str = SendCommand("?yR");

            // Speed and acceleration come from user settings in microns and go through the
            // overrides below, which convert and scale them.
            setSpeed(settings.UserConfig.SpeedNominal);
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }

            setAcceleration(settings.UserConfig.Acceleration);
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }

            IsInitialized = true;
        }

        public override void Enable(bool enable)
        {
            // Sends r1R to enable or r0R to disable; the flags change only when the reply reports
            // no error.
            string str = String.Format("r{0}R", enable ? 1 : 0);
            SendCommand(str);
            if (m_Status.Error != ErrorType.None)
            {
                return;
            }

            IsEnabled = enable;
            if (!enable)
            {
                IsHomed = false;
            }
        }

        public override void Home()
        {
            try
            {
                // preHome sits inside the try, so postHome restores the nominal speed even when
                // the speed change or the homing throws.
                preHome();
                home();
            }
            finally
            {
                postHome();
            }
        }

        protected override void moveAbsolute(int position)
        {
            if (AppManager.Config.Encoder == null)
            {
                throw new ExceptionFormattable(Properties.Resources.InternalError + "");
            }
            // Positions pass through the sign-reversing conversion, e.g. with a factor of 0.5, 100
            // microns becomes -200 and sends A-200R.
            int? enc = MicronsToEncoder(position);
            if (!enc.HasValue)
            {
                throw new ExceptionFormattable(Properties.Resources.InternalError + "");
            }

            string command = String.Format("A{0}R", enc.Value);
            executeMovingCommand(command);
        }

        protected override void moveRelative(int distance)
        {
            if (AppManager.Config.Encoder == null)
            {
                throw new ExceptionFormattable(Properties.Resources.InternalError + "");
            }
            int? enc = MicronsToEncoder(distance);
            if (!enc.HasValue)
            {
                throw new ExceptionFormattable(Properties.Resources.InternalError + "");
            }

            // The sign of the count picks the command and only the magnitude is sent. For example,
            // with a factor of 0.5 a distance of 100 gives -200 and sends D200R, while -100 gives
            // P200R; a zero count sends D0R.
            string strCommand = String.Format("{0}{1}R", (enc.Value > 0) ? 'P' : 'D', Math.Abs(enc.Value));
            executeMovingCommand(strCommand);
        }

        protected override void setSpeed(int micronspersec)
        {
            if (AppManager.Config.Encoder == null)
            {
                throw new ExceptionFormattable(Properties.Resources.InternalError + "");
            }
            double? speed_steppersec = MicronsToEncoder(micronspersec);
            if (!speed_steppersec.HasValue)
            {
                throw new ExceptionFormattable(Properties.Resources.InternalError + "");
            }
            // Converted counts are scaled by SPEED_FACTOR, made positive and rounded. For example,
            // with factor 0.5, 1000 microns per second gives -2000, then -65536, then 65536, sent
            // as V65536R.
            speed_steppersec *= SPEED_FACTOR;
            speed_steppersec = Math.Abs(speed_steppersec.Value);
            speed_steppersec = Math.Round(speed_steppersec.Value);

            base.setSpeed((int)speed_steppersec);
        }

        protected override void setAcceleration(int micronspersec2)
        {
            if (AppManager.Config.Encoder == null)
            {
                throw new ExceptionFormattable(Properties.Resources.InternalError + "");
            }
            double? acceleration_steppersec2 = MicronsToEncoder(micronspersec2);
            if (!acceleration_steppersec2.HasValue)
            {
                throw new ExceptionFormattable(Properties.Resources.InternalError + "");
            }
            // Same chain as setSpeed with ACCELERATION_FACTOR: with factor 0.5, 1000 gives -2000,
            // then -32.768, which rounds to 33 and is sent as L33R.
            acceleration_steppersec2 *= ACCELERATION_FACTOR;
            acceleration_steppersec2 = Math.Abs(acceleration_steppersec2.Value);
            acceleration_steppersec2 = Math.Round(acceleration_steppersec2.Value);

            base.setAcceleration((int)acceleration_steppersec2);
        }

        protected override int? queryPosition()
        {
            int? enc_raw = base.queryPosition();
            if (!enc_raw.HasValue)
            {
                return null;
            }

            // Raw counts become signed microns, e.g. 200 counts at factor 0.5 give -100; without
            // an encoder configuration the result is null.
            int? pos = EncoderToMicrons(enc_raw.Value);

            string str = String.Format("{0} = {1}\n", Properties.Resources.Response, enc_raw)
                        + String.Format("isready = {0}\n", m_Status.IsReady)
                        + String.Format("error = {0}\n", m_Status.Error)
                        + String.Format("pos[brut] = {0}\n", enc_raw)
                        + String.Format("pos[um] = {0}\n", pos);
            Logger.AddLine();
            Logger.Log(str);

            DebugStepper.ShowMessage(str);

            return pos;
        }

        protected override Tuple<bool,bool> queryLimits()
        {
            // The result swaps the two inputs and inverts each. For example, inputs 4 give base
            // (true, false) and return (true, false), inputs 12 return (false, false), and inputs
            // 0 return (true, true).
            Tuple<bool, bool> limits = base.queryLimits();

            bool optic_low = limits.Item1;
            bool optic_high = limits.Item2;

            // inverted optos
            return new Tuple<bool, bool>(!optic_high, !optic_low);
        }

        #region Private Methods
        private void preHome()
        {
            Config config = AppManager.Config;
            // Throws ExceptionFormattable through setSpeed when no encoder is configured.
            setSpeed(config.UserConfig.SpeedHoming);
        }

        private void postHome()
        {
            Config config = AppManager.Config;
            // Runs from Home's finally block, so the nominal speed is requested after every homing
            // attempt.
            setSpeed(config.UserConfig.SpeedNominal);
        }

        /// <summary>
        /// Moving the stage to the zero position
        /// </summary>
        private void home()
        {
            Config config = AppManager.Config;

            try
            {
                //en attendant le resultat
                IsHomed = false;

                //moteur en marche
                if (!m_IsEnabled.HasValue || !m_IsEnabled.Value)
                {
                    // The motor is enabled only when it is not already; the homed flag was cleared
                    // just before, so listeners see homing as pending.
                    Enable(true);
                }

                // IsMoving is set here directly because home does not go through MoveAbsolute. A
                // Stop clears it, and the checks after each moving command use that to end early.
                IsMoving = true;

                //limit at low
                SendCommand("n2R");
                if (m_Status.Error != ErrorType.None)
                {
                    return;
                }

                // en prenant une sécurité de 5cm max + meme direction pour les deux (exp)
                int safety_step_count = 30000;
                // Moving to the zero place
                executeMovingCommand(String.Format("P{0}R", +safety_step_count));
                // Reaching here means the raw 30000-count move, sent without micron conversion,
                // has ended. An error or a Stop during it skips the zero redefinition and leaves
                // the stage unhomed.
                if (m_Status.Error != ErrorType.None)
                {
                    return;
                }
                if (!IsMoving)
                {
                    return;
                }

                // reprise de la puissance limitante
                System.Threading.Thread.Sleep(1000);

                // LimitThenIndex falls back to Limit when no encoder is configured.
                HomingMethod method = config.UserConfig.HomingMethod;
                if (method == HomingMethod.LimitThenIndex)
                {
                    if (config.Encoder == null)
                    {
                        method = HomingMethod.Limit;
                    }
                }
                if (method == HomingMethod.LimitThenIndex)
                {
                    // Homing method: redefine the zero position (after the eventual deceleration due to the speed).

                    //encoder reset on Z
                    SendCommand("N2R");
                    // After N2R, the Z move uses ENCODER_PER_REV as its operand, and its end is
                    // checked for an error and for a Stop, like the first move.
                    if (m_Status.Error != ErrorType.None)
                    {
                        return;
                    }

                    executeMovingCommand(String.Format("Z{0}R", ENCODER_PER_REV));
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
                }
                else
                {
                    // Homing method: redefine the zero position (after the eventual deceleration due to the speed).

                    setPosition(0);
                    // With the limit method, the current position is simply redefined as 0 through
                    // setPosition.
                    if (m_Status.Error != ErrorType.None)
                    {
                        return;
                    }
                }
                if (m_Status.Error != ErrorType.None)
                {
                    return;
                }

                // Only a run that passes every check reaches here and marks the stage homed.
                IsMoving = false;
                IsHomed = true;
            }
            finally
            {
                // A failed homing ends the motion too.
                IsMoving = false;
                // IsHomed was set false at the start, so any early return or exception shows the
                // homing failure message.
                if (IsHomed == false)
                {
                    MessageBox.Show(Properties.Resources.HomingFailed + "");
                }
            }
        }

        protected override int? MicronsToEncoder(int enc_microns)
        {
            int? enc = base.MicronsToEncoder(enc_microns);
            if (!enc.HasValue)
            {
                return null;
            }
            else
            {
                // Counts run opposite to microns, so the base result is negated; a null from a
                // missing encoder configuration passes through.
                return enc.Value * -1;
            }
        }

        protected override int? EncoderToMicrons(int enc_raw)
        {
            int? enc = base.EncoderToMicrons(enc_raw);
            if (!enc.HasValue)
            {
                return null;
            }
            else
            {
                // Mirror of MicronsToEncoder: the micron value from the base conversion is
                // negated.
                return enc.Value * -1;
            }
        }
        #endregion//Private Methods
    }
}
