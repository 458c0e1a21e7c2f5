/*
 * Implements the shared serial protocol for a family of stage controllers. Each command is
 * decorated with delimiters and written through the serial wrapper, and the first character of
 * every reply is parsed into a ready flag and an error code kept in m_Status. Derived classes
 * supply enabling, homing and the raw move commands, while the public MoveAbsolute and
 * MoveRelative check the enabled and homed state before calling them and set IsMoving around them.
 * Query methods read position, encoder and limit inputs, cache the result and raise a change event
 * only when it differs. Init must run first, because it opens the serial port that every command
 * uses, and it leaves IsInitialized false for the derived class to set.
 */
using System;
using System.Windows;
using System.Threading;

namespace ValraRel
{
    /// <summary>
    /// Holds the state flags and cached readings that the public properties and query methods
    /// expose. Every command helper writes m_Status, and callers check it right after a send to
    /// decide whether to continue.
    /// </summary>
    public abstract class Stage_ALLMotion : IStage, IDisposable
    {
        #region Constants
        /// <summary>
        /// Not referenced; the homing uses fixed step counts instead.
        /// </summary>
        protected const int HOMING_REVOLUTION = 15; //if a revolution is 1.3mm, 10mm = 7.7 revulotions
        /// <summary>
        /// Encoder counts per motor revolution; the derived homing passes it as the operand of its
        /// index search command.
        /// </summary>
        protected const int ENCODER_PER_REV = 2000;
        #endregion

        #region Protected Class
        /// <summary>
        /// Pairs the ready bit and the error code decoded from one status character; a fresh
        /// instance replaces m_Status after each command.
        /// </summary>
        protected class AllMotionStatus
        {
            public bool IsReady { set; get; }
            public ErrorType Error { set; get; }

            public AllMotionStatus (bool isready, ErrorType error)
            {
                IsReady = isready;
                Error = error;
            }
        }

        /// <summary>
        /// Values are the low four bits of the status byte.
        /// </summary>
        protected enum ErrorType
        {
            None = 0x00,
            Init = 0x01,
            BadCommand = 0x02,
            BadOperand = 0x03,
            Communication = 0x05,
            NotInitialized = 0x07,
            Overload = 0x09,
            MoveNotAllowed = 0x0B,
            Overflow = 0x0F
        }
        #endregion

        #region Protected Member Variables
        /// <summary>
        /// Created anew by each Init call and closed by Dispose; every command helper dereferences
        /// it, so Init must have run before any send.
        /// </summary>
        protected SerialPortWrapper m_SerialPortWrapper;
        protected bool m_IsInitialized;
        /// <summary>
        /// Null until an enable state is known; the move guards treat null the same as false.
        /// </summary>
        protected bool? m_IsEnabled;
        /// <summary>
        /// Null means unknown; MoveAbsolute refuses to move unless this holds true.
        /// </summary>
        protected bool? m_IsHomed;
        protected bool m_IsMoving;
        /// <summary>
        /// Cached results of QueryPosition and QueryEncoder, compared with each new reading so the
        /// change events fire only on a difference.
        /// </summary>
        protected int? m_Position;
        protected int? m_Encoder;
        /// <summary>
        /// Starts as not ready with no error; every SendCommand and executeMovingCommand call
        /// replaces it, and callers read it to see whether the last command failed.
        /// </summary>
        protected AllMotionStatus m_Status = new AllMotionStatus(false, ErrorType.None);
        /// <summary>
        /// Low and high limit states from the last QueryLimits; both start false.
        /// </summary>
        protected Tuple<bool, bool> m_Limits = new Tuple<bool, bool>(false, false);
        #endregion

        #region Abstract Methods
        public abstract void Enable(bool enable);
        public abstract void Home();
        protected abstract void moveAbsolute(int position);
        protected abstract void moveRelative(int distance);
        #endregion

        #region IStage Props
        public abstract string Name { get; }

        public bool IsInitialized
        {
            set
            {
                // Events fire only on an actual change, so assigning the same value again stays
                // silent; the handler runs synchronously on the caller's thread.
                if (m_IsInitialized != value)
                {
                    m_IsInitialized = value;
                    OnInitializedChanged?.Invoke(m_IsInitialized);
                }
            }
            get { return m_IsInitialized; }
        }

        public bool? IsEnabled
        {
            set
            {
                if (m_IsEnabled != value)
                {
                    m_IsEnabled = value;
                    // Reading .Value here means assigning null after a non-null value throws
                    // InvalidOperationException instead of raising the event; IsHomed behaves the
                    // same way.
                    OnEnabledChanged?.Invoke(m_IsEnabled.Value);
                }
            }
            get { return m_IsEnabled; }
        }

        public bool? IsHomed
        {
            set
            {
                if (m_IsHomed != value)
                {
                    m_IsHomed = value;
                    OnHomedChanged?.Invoke(m_IsHomed.Value);
                }
            }
            get { return m_IsHomed; }
        }

        public bool IsMoving
        {
            set
            {
                if (m_IsMoving != value)
                {
                    m_IsMoving = value;
                    if (OnMovingChanged != null)
                    {
                        // Unlike the other change events, this one is posted asynchronously to the
                        // WPF dispatcher. Handlers therefore run later on the UI thread, with this
                        // stage as sender, even when the flag is set from a worker thread during a
                        // move.
                        Application.Current.Dispatcher.BeginInvoke(OnMovingChanged, new object[] { this, EventArgs.Empty });
                    }
                }
            }
            get { return m_IsMoving; }
        }
        #endregion

        #region Events
        public event Action<bool>               OnInitializedChanged;
        public event Action<bool>               OnEnabledChanged;
        public event Action<bool>               OnHomedChanged;
        public event EventHandler               OnMovingChanged;
        public event Action<int?>               OnPositionChanged;
        public event Action<int?>               OnEncoderChanged;
        public event Action<Tuple<bool, bool>>  OnLimitsChanged;
        #endregion

        #region Constructors
        #endregion

        #region IStage Methods
        public virtual void Init()
        {
            // The direct cast throws InvalidCastException when the configured motion control is of
            // another kind.
            MotionControlConfig_ALLMotion motionControlConfig = (MotionControlConfig_ALLMotion)AppManager.Config.MotionControlConfig;

            // Reset first so listeners see the stage as uninitialized until a derived Init
            // finishes; this method never sets it back to true.
            IsInitialized = false;

            string str = (Properties.Resources.Initialize ?? String.Empty) + " '" + Name + "'";
            Logger.AddLine();
            Logger.Log(str);

            DebugStepper.ShowMessage(str);

            // The delimiters are static settings shared by every DelimiterUtils.Decorate call, so
            // they are set before any command is formatted.
            DelimiterUtils.StartDelimiter = motionControlConfig.SerialConfig.DelimiterTxStart;
            DelimiterUtils.EndDelimiter = motionControlConfig.SerialConfig.DelimiterTxEnd;

            // Closing the previous wrapper lets Init be repeated without leaving an old port open.
            m_SerialPortWrapper?.Close();
            m_SerialPortWrapper = new SerialPortWrapper(motionControlConfig.SerialConfig);
            // The unsolicited-message handler is attached only to an open port; a derived Init
            // checks IsOpen right after this call and stops when it is false.
            if (m_SerialPortWrapper.IsOpen)
            {
                m_SerialPortWrapper.WaitForResponseDefault = true;
                m_SerialPortWrapper.OnNonSolicited += new StringEventHandler(SerialPort_OnNonSolicited);
            }
        }

        private void SerialPort_OnNonSolicited(object sender, string str)
        {
            // Any message the controller sends without being asked ends in this exception, raised
            // on whichever thread the wrapper raises its event.
            throw new ApplicationException("SerialPort_OnNonSolicited: " + str);
        }

        /// <summary>
        /// A stage that is not enabled or not homed is not moved; a message tells why.
        /// </summary>
        public void MoveAbsolute(int position)
        {
            // Null and false both block the move, and the check runs before IsMoving is touched,
            // so a refused move raises no moving events.
            if (!m_IsEnabled.HasValue || !m_IsEnabled.Value)
            {
                MessageBox.Show("Failed in MoveAbsolute(): stage is not enabled.\n");
                return;
            }
            if (!m_IsHomed.HasValue || !m_IsHomed.Value)
            {
                MessageBox.Show("Failed in MoveAbsolute(): stage is not homed.\n");
                return;
            }

            // The finally block clears IsMoving even if the derived move throws, so listeners
            // never see the stage stay in the moving state.
            IsMoving = true;
            try
            {
                moveAbsolute(position);
            }
            finally
            {
                IsMoving = false;
            }
        }

        public void MoveRelative(int distance)
        {
            // A zero distance returns before any check or message. Unlike MoveAbsolute, a relative
            // move needs only the enabled state, not homing.
            if (distance == 0)
            {
                return;
            }
            if (!m_IsEnabled.HasValue || !m_IsEnabled.Value)
            {
                MessageBox.Show("Failed in MoveRelative(): stage is not enabled.\n");
                return;
            }

            IsMoving = true;
            try
            {
                moveRelative(distance);
            }
            finally
            {
                IsMoving = false;
            }
        }

        public int? QueryEncoder()
        {
            int? encoder = queryEncoder();
            // Nullable comparison treats two nulls as equal, so a stage without encoder
            // configuration raises the event only for the first null that follows a number.
            if (m_Encoder != encoder)
            {
                m_Encoder = encoder;
                OnEncoderChanged?.Invoke(encoder);
            }

            return m_Encoder;
        }

        public Tuple<bool, bool> QueryLimits()
        {
            Tuple <bool, bool> limits = queryLimits();
            // Items are compared by value because queryLimits builds a new tuple on each call; a
            // reference check would fire every time.
            if (limits.Item1 != m_Limits.Item1 || limits.Item2 != m_Limits.Item2)
            {
                m_Limits = limits;
                OnLimitsChanged?.Invoke(m_Limits);
            }

            return m_Limits;
        }

        public int? QueryPosition()
        {
            int? position = queryPosition();
            if (m_Position != position)
            {
                m_Position = position;
                OnPositionChanged?.Invoke(position);
            }

            return m_Position;
        }

        public void Stop()
        {
            // The stop command is sent unconditionally, even when no move is in progress.
            SendCommand("T");

            // The previous value is captured before clearing so the message appears only when a
            // move was actually interrupted; derived homing checks IsMoving after each move and
            // ends early once it is false.
            bool isMoving = IsMoving;
            IsMoving = false;

            if (isMoving)
            {
                MessageBox.Show(Properties.Resources.TheMotionWasStopped);
            }
        }
        #endregion

        #region IDisposable Methods
        public void Dispose()
        {
            // A second call finds the field null and does nothing.
            if (m_SerialPortWrapper != null)
            {
                m_SerialPortWrapper.Close();
                m_SerialPortWrapper = null;
            }
        }
        #endregion

        #region Protected Methods
        protected string getFirmwareVersion()
        {
            // The cast to MotionControlConfig_Serial throws InvalidCastException for other
            // configuration kinds; a null serial configuration throws an ApplicationException with
            // no message.
            var serialConfig = ((MotionControlConfig_Serial)AppManager.Config.MotionControlConfig).SerialConfig;
            if (serialConfig == null)
            {
                throw new ApplicationException();
            }

            string prompt;

            try
            {
                // The wrapper stays locked for the whole exchange and is unlocked in finally on
                // success, on timeout or on any other exception.
                m_SerialPortWrapper.Lock();

                // A five second timeout bounds the wait for the version reply, so a silent
                // controller surfaces as TimeoutException.
                m_SerialPortWrapper.Timeout = new TimeSpan(0, 0, 5);

                prompt = SendCommand("&");

                return prompt;
            }
            catch (TimeoutException)
            {
                // Builds a comma-separated list of the ports present for the error text, e.g. COM1
                // and COM3 give "COM1, COM3"; with no ports the list is an empty string.
                string names = string.Empty;
                int count = System.IO.Ports.SerialPort.GetPortNames().Length;
                int index = 0;

                foreach (string name in System.IO.Ports.SerialPort.GetPortNames())
                {
                    names += name;
                    if (++index < count)
                        names += ", ";
                }

                throw new ApplicationException(Properties.Resources.TheProgramFailedToCommunicateWithTheMotionController
                    + "\n\n" + Properties.Resources.ProbableCauses + ":\n"
                    + "1. " + Properties.Resources.TheCommunicationCableIsNotConnected + "\n"
                    + "2. " + Properties.Resources.TheMotionControllerIsNotPoweredUp + "\n"
                    + "3. " + Properties.Resources.TheComPortNumberIsNotCorrect + "\n\n"
                    + Properties.Resources.CurrentSerialPort + " : " + serialConfig.SerialPortConfig.PortName + "\n"
                    + Properties.Resources.AvailableSerialPorts + " : " + names);
            }
            finally
            {
                m_SerialPortWrapper.Unlock();
            }
        }

        protected virtual void setSpeed(int raw)
        {
            // Formats the raw operand directly, e.g. raw 500 sends V500R; derived classes override
            // this to convert units first.
            SendCommand(String.Format("V{0}R", raw));
        }

        protected virtual void setAcceleration(int raw)
        {
            // Same pattern as setSpeed with the L command, e.g. raw 40 sends L40R.
            SendCommand(String.Format("L{0}R", raw));
        }

        protected bool queryEnabled()
        {
            string response = SendCommand("?h");
            response = response.Remove(0, 1); //remove the ACK char at the beginning
    
            // What remains after the status character must be a plain integer, otherwise
            // Int32.Parse throws FormatException.
            int enabled = Int32.Parse(response);

            string str = (Properties.Resources.Response ?? String.Empty) + " = " + response + "\n"
                + String.Format("isready = {0}\n", m_Status.IsReady)
                + String.Format("error = {0}\n", m_Status.Error)
                + String.Format("enabled = {0}\n", enabled);
            Logger.AddLine();
            Logger.Log(str);

            DebugStepper.ShowMessage (str);

            // Any positive value counts as enabled; zero and negative values count as disabled.
            return ((enabled > 0) ? true : false);
        }

        protected virtual int? queryPosition()
        {
            string response = SendCommand("?0");
            response = response.Remove(0, 1); //remove the ACK char at the beginning

            // Returns the raw controller count; derived classes convert it to microns.
            return Int32.Parse(response);
        }

        protected virtual int? queryEncoder()
        {
            string response = SendCommand("?8");
            response = response.Remove(0, 1); //remove the ACK char at the beginning

            int enc_raw = Int32.Parse(response);
            // The conversion returns null when no encoder is configured, so in that case both the
            // log and the result show an empty micron value.
            int? enc = EncoderToMicrons(enc_raw);

            string str = String.Format("{0} = {1}\n", Properties.Resources.Response, enc_raw)
            + String.Format("isready = {0}\n", m_Status.IsReady)
            + String.Format("error = {0}\n", m_Status.Error)
            + String.Format("enc[brut] = {0}\n", enc_raw)
            + String.Format("enc[um] = {0}\n", enc);
            Logger.AddLine();
            Logger.Log(str);

            DebugStepper.ShowMessage(str);

            return enc;
        }

        protected virtual Tuple<bool, bool> queryLimits()
        {
            const int out_opto1 = 2;
            const int out_opto2 = 3;

            string response = SendCommand("?4");
            response = response.Remove(0, 1); //remove the ACK char at the beginning

            int inputs = Convert.ToInt32(response);

            string binary = Convert.ToString(inputs, 2);

            // Bits 2 and 3 of the input word give the two opto states. For example, a reply of 12
            // (binary 1100) sets both, while 4 (binary 100) gives low true and high false.
            bool optic_low = Convert.ToBoolean(inputs & (1 << out_opto1));
            bool optic_high = Convert.ToBoolean(inputs & (1 << out_opto2));

            string str = (Properties.Resources.Response ?? String.Empty) + " = " + response + "\n"
                       + String.Format("isready = {0}\n", m_Status.IsReady)
                       + String.Format("error = {0}\n", m_Status.Error)
                       + String.Format("inputs = {0} [binary = {1}]\n", inputs, binary)
                       + String.Format("Opto #1 (bit No.{0}) = {1}\n", out_opto1, optic_low)
                       + String.Format("Opto #2 (bit No.{0}) = {1}\n", out_opto2, optic_high);
            Logger.AddLine();
            Logger.Log(str);

            DebugStepper.ShowMessage(str);

            return new Tuple<bool, bool>(optic_low, optic_high);
        }

        protected void setPosition(int position)
        {
            // Sends z followed by the raw value, e.g. 0 gives z0R; homing uses it to set the zero
            // position.
            SendCommand(String.Format("z{0}R", position));
        }

        protected void executeMovingCommand(string str)
        {
            // Unlike SendCommand, this method does not log the first reply; after parsing that
            // reply's status it polls until the move ends.
            str = DelimiterUtils.Decorate(str);

            string commandMsg = (Properties.Resources.Command ?? String.Empty)
               + " = " + str + "\n";
            Logger.AddLine();
            Logger.Log(commandMsg);

            DebugStepper.ShowMessage(commandMsg);

            string response = m_SerialPortWrapper.Write(str);
            // response[0] throws IndexOutOfRangeException on an empty reply.
            m_Status = ParseStatusCharacter(response[0]);

            int time = 0;
            // Each Q poll goes through SendCommand, which replaces m_Status, so the loop ends only
            // when a reply shows ready or an error. There is no time limit, and time just counts
            // 250 ms per poll, e.g. three polls report 750.
            while (!m_Status.IsReady && m_Status.Error == ErrorType.None)
            {
                response = SendCommand("Q");
                Thread.Sleep(250);
                time += 250;
            }

            string completionMsg = (Properties.Resources.MotionComplete ?? String.Empty) + ":\n"
               + String.Format("isready = {0}\n", m_Status.IsReady)
               + String.Format("error = {0}\n", m_Status.Error)
               + String.Format("{0} = {1}\n", Properties.Resources.Time, time);
            Logger.AddLine();
            Logger.Log(completionMsg);

            DebugStepper.ShowMessage(completionMsg);
        }

        protected string SendCommand(string str)
        {
            // The text that is logged and sent is the decorated form. The whole raw reply is
            // returned with its status character, so callers strip index 0 themselves.
            str = DelimiterUtils.Decorate(str);

            string commandMsg = (Properties.Resources.Command ?? String.Empty)
                + " = " + str + "\n";
            Logger.AddLine();
            Logger.Log(commandMsg);

            DebugStepper.ShowMessage(commandMsg);

            string response = m_SerialPortWrapper.Write(str);
            // The status is parsed before logging so the log shows the values decoded from this
            // reply; an error reply also pops up a message from ParseStatusCharacter.
            m_Status = ParseStatusCharacter(response[0]);

            string responseMsg = (Properties.Resources.Response ?? String.Empty) + " = " + response + "\n"
                + String.Format("isready = {0}\n", m_Status.IsReady)
                + String.Format("error = {0}\n", m_Status.Error);
            Logger.AddLine();
            Logger.Log(responseMsg);

            DebugStepper.ShowMessage(responseMsg);

            return response;
        }

        /// <summary>
        /// Bit 5 of the status byte means ready and the low four bits hold the error code, e.g.
        /// '`' (0x60) gives ready with no error.
        /// </summary>
        protected AllMotionStatus ParseStatusCharacter (char c)
        {
            // Convert.ToByte throws OverflowException for a character above 255. As further
            // examples, '@' (0x40) gives not ready with no error, and 'b' (0x62) gives ready with
            // BadCommand.
            Byte b = Convert.ToByte(c);

            bool isready = Convert.ToBoolean(b & (1 << 5));
            ErrorType error = (ErrorType)(b & 0x0F);
            // The message appears for every nonzero code, including codes with no named member
            // such as 4, which then shows as the number. The status is still returned, and the
            // caller decides how to react.
            if (!Enum.IsDefined(typeof(ErrorType), error) || error != ErrorType.None)
            {
                // French text for a French culture, English for every other language.
                switch (AppManager.CultureInfo.TwoLetterISOLanguageName)
                {
                    case "fr":
                        MessageBox.Show(String.Format("Le caractère de statut '{0}' indique une condition d'erreur: {1}", c, error));
                        break;
                    case "en":
                    default:
                        MessageBox.Show(String.Format("The status character '{0}' indicates an error condition: {1}", c, error));
                        break;
                }
            }

            return new AllMotionStatus(isready, error);
        }

        protected virtual int? MicronsToEncoder(int enc_microns)
        {
            // Returns null without an encoder configuration. Otherwise it divides by the
            // conversion factor and rounds, e.g. a factor of 0.5 turns 100 into 200. Math.Round
            // uses banker's rounding, so with a factor of 2 an input of 5 gives 2.5, which becomes
            // 2.
            Config config = AppManager.Config;
            if (config.Encoder == null)
            {
                return null;
            }

            double factor = config.Encoder.GetConversionFactor();
            return Convert.ToInt32(Math.Round(enc_microns / factor));
        }

        protected virtual int? EncoderToMicrons(int enc_raw)
        {
            Config config = AppManager.Config;
            if (config.Encoder == null)
                return null;

            double factor = config.Encoder.GetConversionFactor();
            // Inverse of MicronsToEncoder: it multiplies by the factor, e.g. 200 counts at 0.5
            // give 100, and a half again rounds to the even neighbour.
            return Convert.ToInt32(Math.Round(enc_raw * factor));
        }
        #endregion
    }
}
