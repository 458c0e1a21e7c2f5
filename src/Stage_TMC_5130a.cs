/*
 * Drives a linear stage over a serial link by writing short text commands, each wrapped by
 * DelimiterUtils.Decorate, and keeps the enabled, homed, moving, position, encoder and limit
 * state, raising an event when a tracked value changes. Init or the port constructor prepares the
 * wrapper with _END_ and _STOP_ as permanent response keywords and hooks the unsolicited-message
 * handler. The command and query methods take the wrapper's lock, set WaitForResponse, write, and
 * unlock in finally. Enable, Stop and the queries read replies from the wrapper's Intermediates
 * list. Home and the move commands read no reply; SerialPort_OnNonSolicited sees the closing
 * message, clears IsMoving and, through m_IsHoming, marks a finished homing run.
 */
using System;
using System.Windows;

namespace ValraRel
{
    public class Stage_TMC_5130a : IStage, IDisposable
    {
        /// <summary>
        /// Both keywords are registered on the wrapper and matched in SerialPort_OnNonSolicited,
        /// whose parser needs an underscore-split into three parts, for example "_END_0" giving "",
        /// "END" and the result code "0".
        /// </summary>
        const string KEYWORD_END  = @"_END_";
        const string KEYWORD_STOP = @"_STOP_";

        #region Fields
        SerialPortWrapper m_SerialPortWrapper = null;
        /// <summary>
        /// Set by Home and cleared in SerialPort_OnNonSolicited only when a completion message
        /// carries result code 0, so an error code leaves it set until the next clean completion.
        /// </summary>
        private bool m_IsHoming = false;
        #endregion

        #region Properties

        public string Name
        {
            get { return @"TMC_5130a"; }
        }

        #region IsInitialized
        private bool m_IsInitialized = false;

        public bool IsInitialized
        {
            get { return m_IsInitialized;  }
            set
            {
                // Setting the same value again raises nothing, so subscribers see only real
                // transitions.
                if (m_IsInitialized != value)
                {
                    m_IsInitialized = value;
                    OnInitializedChanged?.Invoke(m_IsInitialized);
                }
            }
        }
        #endregion

        #region IsEnabled
        private bool? m_IsEnabled = null;

        public bool? IsEnabled
        {
            get { return m_IsEnabled; }
            set
            {
                // Only bool values are assigned in this class; the event receives the new value.
                if (m_IsEnabled != value)
                {
                    m_IsEnabled = value;
                    OnEnabledChanged?.Invoke(m_IsEnabled.Value);
                }
            }
        }
        #endregion

        #region IsHomed
        private bool? m_IsHomed = null;

        public bool? IsHomed
        {
            get { return m_IsHomed; }
            set
            {
                if (m_IsHomed != value)
                {
                    m_IsHomed = value; 
                    OnHomedChanged?.Invoke(m_IsHomed.Value);
                }
            }
        }
        #endregion

        #region IsMoving
        private bool m_IsMoving = false;

        public bool IsMoving
	    {
            get { return m_IsMoving; }
            set
            {
                if (m_IsMoving != value)
                {
                    m_IsMoving = value;

                    // Raise the event on the UI thread.
                    if (OnMovingChanged != null)
                    {
                        // BeginInvoke queues the handler on the WPF dispatcher and returns at
                        // once, so handlers run later on the UI thread and may read a newer
                        // IsMoving than the one that raised them; Application.Current must exist.
                        Application.Current.Dispatcher.BeginInvoke(OnMovingChanged, this, EventArgs.Empty);
                    }
                }
            }
	    }
        #endregion

        #region OnInitializedChanged
        public event Action<bool> OnInitializedChanged;
        #endregion

        #region OnEnabledChanged
        public event Action<bool> OnEnabledChanged;
        #endregion

        #region OnHomedChanged
        public event Action<bool> OnHomedChanged;
        #endregion

        #region OnMovingChanged
        public event EventHandler OnMovingChanged;
        #endregion

        #region OnPositionChanged
        public event Action<int?> OnPositionChanged;
        #endregion

        #region OnEncoderChanged
        public event Action<int?> OnEncoderChanged;
        #endregion

        #region OnLimitsChanged
        public event Action<Tuple<bool, bool>> OnLimitsChanged;
        #endregion

        #region Position
        private int? m_Position = null;

        /// <summary>
        /// Asks the device, or gets null while not homed, then stores the value and raises
        /// OnPositionChanged only if it differs from the last stored value, including changes to or
        /// from null.
        /// </summary>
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
        #endregion

        #region Encoder
        private int? m_Encoder = null;

        public int? QueryEncoder()
        {
            // Unlike QueryPosition, this reaches the device whether or not the stage is homed.
            int? encoder = queryEncoder();
            if (m_Encoder != encoder)
            {
                m_Encoder = encoder;
                OnEncoderChanged?.Invoke(encoder);
            }

            return m_Encoder;
        }
        #endregion

        #region Limits

        private Tuple<bool, bool> m_Limits = new Tuple<bool, bool>(false, false);

        public Tuple<bool, bool> QueryLimits()
        {
            Tuple<bool, bool> limits = queryLimits();
            // A fresh tuple comes back on every query, so the fields are compared one by one;
            // stored (false, false) and new (false, true) raises the event, equal fields do not.
            if (((limits.Item1) != (m_Limits.Item1)) || ((limits.Item2) != (m_Limits.Item2)))
            {
                m_Limits = limits;
                OnLimitsChanged?.Invoke(m_Limits); // we will not use exceptions to tell is two tuples are equal or not.
            }

            return m_Limits;
        }
        #endregion
        #endregion


        #region Methods
        public Stage_TMC_5130a()
        {
        }

        /// <summary>
        /// Sets up the given wrapper the same way Init does, but neither opens a port, queries the
        /// device nor sets IsInitialized.
        /// </summary>
        public Stage_TMC_5130a(SerialPortWrapper port)
        {
            m_SerialPortWrapper = port;
            port.WaitForResponseDefault = false;
            port.AddPermanentResponseKeyword(KEYWORD_END);
            port.AddPermanentResponseKeyword(KEYWORD_STOP);

            // An event for  unsolicited situations such as homing.
            port.OnNonSolicited += new StringEventHandler(SerialPort_OnNonSolicited);
        }

        private void SerialPort_OnNonSolicited(object sender, string str)
        {
            // Any unsolicited text without either keyword is ignored.
            if (str.Contains(KEYWORD_END) == false && str.Contains(KEYWORD_STOP) == false)
            {
                return;
            }

            // A message with extra underscores, such as "X_END_0", splits into four parts and is
            // reported as unparsable.
            string[] parts = str.Split('_');
            if (parts.Length != 3)
            {
                MessageBox.Show($"Failed to parse message: {str}");
                return;
            }

            int result = -1;
            if (int.TryParse(parts[2], out result) == false)
            {
                MessageBox.Show($"Failed to parse message: {str}");
                return;
            }

            // The previous value is kept so the stop message appears only when a motion was in
            // progress; IsMoving is cleared even when the result code is an error.
            bool movingSave = IsMoving;
            IsMoving = false;

            if (result != 0)
            {
                MessageBox.Show($"Linear stage reported error code: {result}");
                return;
            }

            // A homing run ended by _STOP_ clears m_IsHoming but leaves IsHomed unchanged.
            if (m_IsHoming == true)
            {
                m_IsHoming = false;
                if (str.Contains(KEYWORD_END) == true)
                {
                    IsHomed = true;
                }
            }

            if (movingSave == true && str.Contains(KEYWORD_STOP) == true)
            {
                MessageBox.Show(Properties.Resources.TheMotionWasStopped);
            }
        }

        public void Init()
        {
            // The cast throws InvalidCastException if the configured motion control is of another
            // type.
            MotionControlConfig_ALLMotion config = (MotionControlConfig_ALLMotion)AppManager.Config.MotionControlConfig;

            IsInitialized = false;
            // The delimiters are static, so they are set before any Decorate call builds a
            // command.
            DelimiterUtils.StartDelimiter = config.SerialConfig.DelimiterTxStart;
            DelimiterUtils.EndDelimiter = config.SerialConfig.DelimiterTxEnd;
            // Each call closes the earlier wrapper and builds a new one. If the port does not open,
            // Init returns with IsInitialized false and IsEnabled and IsHomed left as before.
            m_SerialPortWrapper?.Close();
            m_SerialPortWrapper = new SerialPortWrapper(config.SerialConfig);
            if (m_SerialPortWrapper.IsOpen == false)
            {
                return;
            }

            m_SerialPortWrapper.WaitForResponseDefault = false;
            m_SerialPortWrapper.AddPermanentResponseKeyword(KEYWORD_END);
            m_SerialPortWrapper.AddPermanentResponseKeyword(KEYWORD_STOP);

            // An event for  unsolicited situations such as homing.
            m_SerialPortWrapper.OnNonSolicited += new StringEventHandler(SerialPort_OnNonSolicited);

            // These two queries need the open, keyword-ready wrapper; if either throws,
            // IsInitialized stays false.
            IsEnabled = queryEnabled();
            IsHomed   = queryHomed();

            IsInitialized = true;
        }

        // Enable/disable the stage motion. Disabling the stage may make it possible to move
        // the stage by hand.
        public void Enable(bool enable)
        {
            try
            {
                m_SerialPortWrapper.Lock();
                m_SerialPortWrapper.WaitForResponse = true;
                m_SerialPortWrapper.AddTemporaryResponseKeyword(KEYWORD_END);

                // For enable true the raw command is "LENA_1", for false "LENA_0".
                string str = $"LENA_{(enable ? '1' : '0')}";
                str = DelimiterUtils.Decorate(str);
                m_SerialPortWrapper.Write(str);

                // We are expecting the following two messages:
                checkIntermediates();

                // IsEnabled changes only after checkIntermediates accepts the reply; disabling
                // also drops IsHomed to false.
                IsEnabled = enable;

                if (enable == false)
                {
                    IsHomed = false;
                }
            }
            finally
            {
                m_SerialPortWrapper.Unlock();
            }
        }

        // Homing routine:
        // step 1. enable the stage.
        // step 2. locate the left hard limit switch as the home position
        // step 3. after the linear stage is stopped, disable the stage.
        // step 4. the host computer should query the stage regarding its ENCODER and POSITION.
        // step 5. if ENCODER is 0, the homing is successful: we should confirm the stage is homed.
        //         if not, we should check for limit switches
        //         if the left limit switch is high, the motor is driven in the wrong direction
        //         if the right limit switch is high, the homing is interrupted in the middle.
        public void Home()
        {
            try
            {
                // WaitForResponse is false, so no reply is read here and completion is left to
                // SerialPort_OnNonSolicited.
                m_SerialPortWrapper.Lock();
                m_SerialPortWrapper.WaitForResponse = false;
                // IsEnabled, m_IsHoming and IsMoving are set before the command is written, so the
                // handler finds m_IsHoming true when the completion message arrives.
                IsEnabled = true;
                m_IsHoming = true;
                IsMoving = true;

                string str = $"LHOM";
                str = DelimiterUtils.Decorate(str);
                m_SerialPortWrapper.Write(str);
            }
            finally
            {
                m_SerialPortWrapper.Unlock();
            }
        }

        // Unimplementable
        public void Jog()
        {
            // Always throws NotSupportedException.
            throw new NotSupportedException();
        }

        // Move the linear stage by a distance from its current position
        public void MoveRelative(int distance)
        {
            try
            {
                m_SerialPortWrapper.Lock();
                IsEnabled = true;
                IsMoving = true;
                m_SerialPortWrapper.WaitForResponse = false;
                
                // For a distance of -250 the raw command is "LREL_-250" before decoration.
                string str = $"LREL_{distance}";
                str = DelimiterUtils.Decorate(str);
                m_SerialPortWrapper.Write(str);
            }
            finally
            {
                m_SerialPortWrapper.Unlock();
            }   
        }

        // Move the linear stage to an absolute position.
        public void MoveAbsolute(int position)
        {
            try
            {
                m_SerialPortWrapper.Lock();
                IsEnabled = true;
                IsMoving = true;
                m_SerialPortWrapper.WaitForResponse = false;

                // For position 1200 the raw command is "LABS_1200"; completion is reported through
                // SerialPort_OnNonSolicited, not here.
                string str = $"LABS_{position}";
                str = DelimiterUtils.Decorate(str);
                m_SerialPortWrapper.Write(str);
            }
            finally
            {
                m_SerialPortWrapper.Unlock();
            }
        }

        // Stop the stage when it is doing absolute motion, relative motion, or homing.
        public void Stop()
        {
            try
            {
                m_SerialPortWrapper.Lock();
                m_SerialPortWrapper.WaitForResponse = true;
                // This call waits for a reply ending in _STOP_ and checks for exactly two
                // intermediate messages before clearing IsMoving.
                m_SerialPortWrapper.AddTemporaryResponseKeyword(KEYWORD_STOP);

                string str = "STOP";
                str = DelimiterUtils.Decorate(str);
                m_SerialPortWrapper.Write(str);
                checkIntermediates();


                bool movingSave = IsMoving;
                IsMoving = false;

                // The notice appears only if a motion was being tracked, so a Stop while idle
                // shows nothing.
                if (movingSave == true)
                {
                    MessageBox.Show(Properties.Resources.TheMotionWasStopped);
                }
            }
            finally
            {
                m_SerialPortWrapper.Unlock();
            }
        }

        /// <summary>
        /// Used by Enable, Stop, queryEnabled, queryPosition and queryEncoder; those read
        /// Intermediates[1] afterwards, so the count check keeps that index valid.
        /// </summary>
        private void checkIntermediates()
        {
            // We are expecting the following two messages:
            if (m_SerialPortWrapper.Intermediates.Count != 2)
            {
                // The exception text lists every received line, one per line, to show what came
                // back instead.
                string str = $"Expected two ({2}) intermediary messages but received {m_SerialPortWrapper.Intermediates.Count}:\n";
                foreach (string intermediate in m_SerialPortWrapper.Intermediates)
                {
                    str += intermediate + '\n';
                }

                throw new ExceptionFormattable(str);
            }
        }

        // Release resources
        public void Dispose()
        {
            // A second call finds the field null and does nothing.
            if (m_SerialPortWrapper != null)
            {
                m_SerialPortWrapper.Close();
                m_SerialPortWrapper = null;
            }
        }

        // Synchronous, private methods

        private bool queryEnabled()
        {
            try
            {
                m_SerialPortWrapper.Lock();
                // Sets a five-second timeout on the wrapper before writing.
                m_SerialPortWrapper.Timeout = TimeSpan.FromSeconds(5);
                m_SerialPortWrapper.WaitForResponse = true;
                m_SerialPortWrapper.AddTemporaryResponseKeyword(KEYWORD_END);

                string str = $"LENA?";
                str = DelimiterUtils.Decorate(str);
                m_SerialPortWrapper.Write(str);

                checkIntermediates();
                // For a reply "LENA_1" the parts are "LENA" and "1".
                string[] split = m_SerialPortWrapper.Intermediates[1].Split('_'); // expected: "LENA_x"

                if (split[0] != "LENA")
                {
                    str = "Expecting the intermediary response to have format: LENA_x:\n";
                    foreach (string intermediate in m_SerialPortWrapper.Intermediates)
                    {
                        str += intermediate + '\n';
                    }

                    throw new ExceptionFormattable(str);
                }

                // Any positive number counts as enabled, so "LENA_1" gives true and "LENA_0" gives
                // false.
                return (int.Parse(split[1]) > 0);
            }
            finally
            {
                m_SerialPortWrapper.Unlock();
            }
        }

        private bool queryHomed()
        {
            const string patternHomed = @"is homed =";
            
            try
            {
                m_SerialPortWrapper.Lock();
                m_SerialPortWrapper.Timeout = TimeSpan.FromSeconds(5);
                m_SerialPortWrapper.WaitForResponse = true;
                m_SerialPortWrapper.AddTemporaryResponseKeyword(KEYWORD_END);

                // No checkIntermediates call here; the reply must hold at least five intermediate
                // lines, since the fifth one is read.
                string str = $"PIU?";
                str = DelimiterUtils.Decorate(str);
                m_SerialPortWrapper.Write(str);

                // Reads the homed flag as the text after "is homed =" in that line.
                int ix = m_SerialPortWrapper.Intermediates[4].IndexOf(patternHomed);
                if (ix < 0)
                {
                    throw new ExceptionFormattable("Failed to parse message: {0}", m_SerialPortWrapper.Intermediates[4]);
                }
                ix += patternHomed.Length;

                str = m_SerialPortWrapper.Intermediates[4].Substring(ix);
                // For "... is homed = 1" the remaining text is " 1", which Convert.ToInt32 accepts
                // with its leading space, giving true.
                return (Convert.ToInt32(str) > 0);
            }
            finally
            {
                m_SerialPortWrapper.Unlock();
            }
        }


        private int? queryPosition()
        {
            // Returns null without touching the port when homing state is unknown or false, so
            // QueryPosition reports null until the stage is homed.
            if (m_IsHomed == null || m_IsHomed.Value == false)
            {
                return null;
            }

            try
            {
                m_SerialPortWrapper.Lock();
                m_SerialPortWrapper.Timeout = TimeSpan.FromSeconds(5);
                m_SerialPortWrapper.WaitForResponse = true;
                m_SerialPortWrapper.AddTemporaryResponseKeyword(KEYWORD_END);

                string str = $"LPOS?";
                str = DelimiterUtils.Decorate(str);
                m_SerialPortWrapper.Write(str);

                checkIntermediates();
                string[] split = m_SerialPortWrapper.Intermediates[1].Split('_'); // expected: "LPOS_xxxx"

                if (split[0] != "LPOS")
                {
                    str = "Expecting the intermediary response to have format: LPOS_xxxx:\n";
                    foreach (string intermediate in m_SerialPortWrapper.Intermediates)
                    {
                        str += intermediate + '\n';
                    }

                    throw new ExceptionFormattable(str);
                }

                // For "LPOS_1200" this returns 1200; a negative reading such as "LPOS_-5" still
                // splits into two parts because the minus sign is not an underscore.
                return int.Parse(split[1]);
            }
            finally
            {
                m_SerialPortWrapper.Unlock();
            }
        }

        private int? queryEncoder()
        {
            try
            {
                m_SerialPortWrapper.Lock();
                m_SerialPortWrapper.Timeout = TimeSpan.FromSeconds(5);
                m_SerialPortWrapper.WaitForResponse = true;
                m_SerialPortWrapper.AddTemporaryResponseKeyword(KEYWORD_END);

                string str = $"LENC?";
                str = DelimiterUtils.Decorate(str);
                m_SerialPortWrapper.Write(str);

                checkIntermediates();
                string[] split = m_SerialPortWrapper.Intermediates[1].Split('_'); // expected: "LENC_xxxx"

                if (split[0] != "LENC")
                {
                    str = "Expecting the intermediary response to have format: LENC_xxxx:\n";
                    foreach (string intermediate in m_SerialPortWrapper.Intermediates)
                    {
                        str += intermediate + '\n';
                    }

                    throw new ExceptionFormattable(str);
                }

                // For "LENC_0" this returns 0.
                return int.Parse(split[1]);
            }
            finally
            {
                m_SerialPortWrapper.Unlock();
            }
        }

        // Returns a tuple: the 1st bool is for the hard-limit and 2nd is for soft.
        public Tuple<bool, bool> queryLimits()
        {
            // The second intermediate line is expected to contain a hexadecimal register value
            // after "0x".
            const string patternReg = @"0x";
            
            try
            {
                m_SerialPortWrapper.Lock();
                m_SerialPortWrapper.Timeout = TimeSpan.FromSeconds(5);
                m_SerialPortWrapper.WaitForResponse = true;
                m_SerialPortWrapper.AddTemporaryResponseKeyword(KEYWORD_END);

                string str = $"TMC?";
                str = DelimiterUtils.Decorate(str);
                m_SerialPortWrapper.Write(str);

                // Like queryHomed, this reads a fixed index without checkIntermediates.
                int ix = m_SerialPortWrapper.Intermediates[1].IndexOf(patternReg);
                if (ix < 0)
                {
                    throw new ExceptionFormattable("Failed to parse message: {0}", m_SerialPortWrapper.Intermediates[1]);
                }
                ix += patternReg.Length;

                str = m_SerialPortWrapper.Intermediates[1].Substring(ix);
                // Everything after "0x" must be hex digits; "0x3" parses to 3.
                int reg = Convert.ToInt32(str, 16);

                // Bit 0 gives the hard limit and bit 1 the soft limit, so 3 sets both, 2 sets only
                // soft and 0 sets neither.
                bool hardLimit = (reg & 0x0001) > 0;
                bool softLimit = (reg & 0x0002) > 0;

                return new Tuple<bool, bool>(hardLimit, softLimit);
            }
            finally
            {
                m_SerialPortWrapper.Unlock();
            }
        }
        #endregion
    }
}
