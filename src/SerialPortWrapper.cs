/*
 * Sends text or bytes over a serial port and, when asked, blocks the sender until the port's
 * receive handler classifies an incoming message as the reply. Received bytes are queued as chars;
 * end-delimiter matching first counts complete messages, then splits them off, and each is sorted
 * by keyword into error, response, intermediate or non-solicited, trimmed of delimiters and raised
 * as an event. A ManualResetEventSlim links the two threads: preWrite resets it, dispatchMessage
 * sets it on a reply, and a timeout or cancel sets it back. Timeout, WaitForResponse and temporary
 * keywords return to their defaults after a reply or a timeout.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO.Ports;
using System.Windows;

namespace ValraRel
{
    public class SerialPortWrapper
    {
        #region Constructors

        #endregion Constructors

        #region Data Members
        /// <summary>
        /// Null when the constructor found no matching port name, or after Close; IsOpen and Write
        /// check for that.
        /// </summary>
        private SerialPort m_SerialPort = null;
        /// <summary>
        /// Chars read from the port but not yet split into messages; a partial message stays here
        /// until its end delimiter arrives.
        /// </summary>
        private Queue<char> m_Queue = new Queue<char>(512);
        /// <summary>
        /// Reused buffer for building one message in parseData, touched only under
        /// m_DataReceivedLock.
        /// </summary>
        private StringBuilder m_StringBuilder = new StringBuilder(128);
        /// <summary>
        /// Held for each receive batch and by waitForResponse when it gives up, so a timeout reset
        /// cannot interleave with message dispatch; it does not allow recursion.
        /// </summary>
        private ReaderWriterLockSlim m_DataReceivedLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// Serializes commands: Write holds it for the whole send and wait, and because it allows
        /// recursion a caller can hold it through Lock across several Writes on the same thread.
        /// </summary>
        private ReaderWriterLockSlim m_Lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Only trimming of received messages depends on this; splitting them on end delimiters
        /// happens either way.
        /// </summary>
        private bool m_DelimiterEnabled = false;
        #endregion Data Members

        #region Events

        /// <summary>
        /// Raised from preWrite with the outgoing text, before any byte is written.
        /// </summary>
        public event StringEventHandler OnSending;

        /// <summary>
        /// Raised on the receive thread with the trimmed text, for replies and for error messages.
        /// </summary>
        public event StringEventHandler OnResponse;

        /// <summary>
        /// Raised for messages that arrive while no command waits, or while WaitForResponse is off.
        /// </summary>
        public event StringEventHandler OnNonSolicited;

        public event StringEventHandler OnSpam;

        /// <summary>
        /// Raised for messages received during a wait that are neither an error nor the reply.
        /// </summary>
        public event StringEventHandler OnIntermediate;

        /// <summary>
        /// Raised after BaudRate changes the port's rate; setting the same rate raises nothing.
        /// </summary>
        public event EventHandler OnChanged;

        #endregion Events

        #region Properties

        /// <inheritdoc cref="SerialPort.IsOpen" />
        public bool IsOpen
        {
            get
            {
                return this.m_SerialPort != null && this.m_SerialPort.IsOpen;
            }
        }

        public bool FilterSpams { get; set; } = true;

        private List<string> m_SpamsToFilter = new List<string>();

        /// <summary>
        /// Gets the time elapsed since last command sent.
        /// </summary>
        public TimeSpan ResponseTime => m_StopWatch.Elapsed;

        #region Response

        /// <summary>
        /// Set means no command is waiting; reset means a writer is blocked in waitForResponse. It
        /// is created and set at the end of the constructor.
        /// </summary>
        private ManualResetEventSlim m_EventSlim = null;

        /// <summary>
        /// Restarted in preWrite and stopped in waitForResponse, so ResponseTime gives the last
        /// awaited command's send-to-reply time, or the running time while it waits.
        /// </summary>
        private Stopwatch m_StopWatch = null;

        /// <summary>
        /// Wait limit for the next command only; postWrite puts TimeoutDefault back. A zero limit,
        /// as when no port was found, makes the wait return at once.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.Zero;

        public TimeSpan TimeoutDefault { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// Start marker cut from the front of received messages; only the text after its last
        /// occurrence is kept.
        /// </summary>
        private string m_DelimiterStart = String.Empty;

        /// <summary>
        /// End markers, each with its own match state; any one of them ends a message.
        /// </summary>
        private List<StringDelimiter> m_DelimiterEnd = new List<StringDelimiter>();

        private bool m_WaitForResponseDefault = true;
        /// <summary>
        /// Setting the default also sets WaitForResponse, which a caller may then override for a
        /// single command.
        /// </summary>
        public bool WaitForResponseDefault
        {
            get => m_WaitForResponseDefault;
            set
            {
                this.m_WaitForResponseDefault = value;
                this.WaitForResponse = value;
            }
        }

        /// <summary>
        /// Whether the next Write blocks for a reply; put back to the default when a reply arrives
        /// or the wait times out or is cancelled.
        /// </summary>
        public bool WaitForResponse { get; set; }

        /// <summary>
        /// True while the event is reset; setting false releases a blocked writer, setting true
        /// arms the wait.
        /// </summary>
        public bool WaitingForResponse
        {
            get => !this.m_EventSlim.IsSet;
            set
            {
                if (value)
                {
                    this.m_EventSlim.Reset();
                    return;
                }
                this.m_EventSlim.Set();
            }
        }

        /// <summary>
        /// Replaced whenever a cancelled source is seen, so one Cancel aborts only a wait in
        /// progress; Close disposes it and sets it to null.
        /// </summary>
        CancellationTokenSource m_CancellationTokenSource = new CancellationTokenSource();

        public CancellationToken CancelToken => this.m_CancellationTokenSource.Token;

        /// <summary>
        /// The last received message from serial port.
        /// </summary>
        public string Response { get; private set; }

        /// <summary>
        /// Substrings that mark a message as an error; checked before any response keyword, and
        /// again by postWrite on the reply.
        /// </summary>
        private List<OccurenceCounter> m_ErrorKeywords = new List<OccurenceCounter>();
        /// <summary>
        /// Response keywords kept across commands; their counts go back to zero in preWrite.
        /// </summary>
        private List<OccurenceCounter> m_PermanentResponseKeywords = new List<OccurenceCounter>();
        /// <summary>
        /// Enumerates the live list lazily and exposes only the keyword text, not the counts.
        /// </summary>
        public IEnumerable<string> PermanentResponseKeywords
        {
            get
            {
                foreach (var keyword in this.m_PermanentResponseKeywords)
                {
                    yield return keyword.Keyword;
                }
                yield break;
            }
        }
        /// <summary>
        /// Response keywords for one command only; postWrite clears them.
        /// </summary>
        private List<OccurenceCounter> m_TemporaryResponseKeywords = new List<OccurenceCounter>();

        /// <summary>
        /// Keep record of all intermediate responses.
        /// </summary>
        public List<string> Intermediates { get; } = new List<string>();

        #endregion Response

        /// <summary>
        /// Changing the rate closes the port; the DataReceived handler is removed first and added
        /// back only if the port reopened, so it is never attached twice.
        /// </summary>
        public int BaudRate
        {
            get => this.m_SerialPort.BaudRate;
            set
            {
                if (this.m_SerialPort.BaudRate == value)
                {
                    return;
                }
                bool isOpen = this.m_SerialPort.IsOpen;
                if (isOpen)
                {
                    this.m_SerialPort.DataReceived -= this.SerialPort_DataReceived;
                }
                this.m_SerialPort.Close();
                this.m_SerialPort.BaudRate = value;
                // Only a port that was open is opened again.
                if (isOpen)
                {
                    this.m_SerialPort.Open();
                }
                if (this.m_SerialPort.IsOpen)
                {
                    this.m_SerialPort.DataReceived += this.SerialPort_DataReceived;
                }
                if (this.OnChanged != null)
                {
                    this.OnChanged(this, EventArgs.Empty);
                }
            }
        }
        #endregion Properties

        #region Public Method

        /// <summary>
        /// When the configured name is not among GetPortNames, this shows a localized error listing
        /// the available ports and returns early: the port, the wait event and the stopwatch stay
        /// null and Timeout stays zero, so IsOpen is false and Write throws.
        /// </summary>
        public SerialPortWrapper(SerialConfig serialConfig)
        {
            bool foundPortName = false;
            string[] portNames = SerialPort.GetPortNames();
            foreach (string p in portNames)
            {
                if (p == serialConfig.SerialPortConfig.PortName)
                {
                    foundPortName = true;
                    break;
                }
            }
            if (!foundPortName)
            {
                string msg;
                string capt;
                switch (AppManager.CultureInfo.TwoLetterISOLanguageName)
                {
                    case "fr":
                        {
                            capt = String.Format("Port '{0}' n'est pas disponible", serialConfig.SerialPortConfig.PortName);
                            msg = string.Format("Le port de communication listé dans le fichier de configuration '{0}' n'est pas disponible.", serialConfig.SerialPortConfig.PortName);
                            msg += "\n\n";
                            msg += "Veuillez sélectionner un nom de port dans la liste suivante: ";
                            break;
                        }
                    case "en":
                    default:
                        {
                            capt = String.Format("Port '{0}' is not available", serialConfig.SerialPortConfig.PortName);
                            msg = string.Format("The communication port listed in the configuration file '{0}' is not available.", serialConfig.SerialPortConfig.PortName);
                            msg += "\n\n";
                            msg += "Please select a port name from the following list: ";
                            break;
                        }
                }
                // Joins the names with commas, as "COM1, COM3"; with no ports nothing follows the
                // colon.
                for (int i = 0; i < portNames.Length; ++i)
                {
                    msg += string.Format("{0}", portNames[i]);
                    if (i != portNames.Length - 1)
                    {
                        msg += ", ";
                    }
                }
                MessageBox.Show(msg, capt, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Receive framing comes from the config: a start marker, one StringDelimiter per end
            // marker, and whether trimming is on.
            this.m_DelimiterStart = serialConfig.DelimiterRxStart;
            foreach (var delimiter in serialConfig.DelimiterRxEnd)
            {
                this.m_DelimiterEnd.Add(new StringDelimiter(delimiter));
            }
            this.m_DelimiterEnabled = serialConfig.DelimiterRxEnabled;
            this.m_SerialPort = new SerialPort();
            this.m_SerialPort.PortName = serialConfig.SerialPortConfig.PortName;
            this.m_SerialPort.BaudRate = serialConfig.SerialPortConfig.BaudRate;
            this.m_SerialPort.Parity = serialConfig.SerialPortConfig.Parity;
            this.m_SerialPort.DataBits = serialConfig.SerialPortConfig.DataBits;
            this.m_SerialPort.StopBits = serialConfig.SerialPortConfig.StopBits;
            this.m_SerialPort.Handshake = serialConfig.SerialPortConfig.FlowControl;
            this.m_SerialPort.RtsEnable = serialConfig.SerialPortConfig.RtsEnabled;
            // Only UnauthorizedAccessException, which Open raises when the port is denied or
            // already held by another process, is caught and shown; construction then goes on with
            // a closed port, and other Open failures propagate.
            try
            {
                string msg = Properties.Resources.OpeningSerialPort + " '" + this.m_SerialPort.PortName + "'";
                Logger.AddLine();
                Logger.Log(msg);
                DebugStepper.ShowMessage(msg);
                this.m_SerialPort.Open();
            }
            catch (UnauthorizedAccessException)
            {
                string capt;
                string msg;
                switch (AppManager.CultureInfo.TwoLetterISOLanguageName)
                {
                    case "fr":
                        {
                            capt = String.Format("Échoué à ouvrir le port '{0}'", serialConfig.SerialPortConfig.PortName);
                            msg = string.Format("Le port de communication '{0}' est peut-être utilisé par un autre programme.", serialConfig.SerialPortConfig.PortName);
                            break;
                        }
                    case "en":
                    default:
                        {
                            capt = String.Format("Failed to open port '{0}'", serialConfig.SerialPortConfig.PortName);
                            msg = string.Format("The communication port '{0}' may be used by another program.", serialConfig.SerialPortConfig.PortName);
                            break;
                        }
                }
                MessageBox.Show(msg, capt, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // The receive handler is attached only to a port that actually opened.
            if (this.m_SerialPort.IsOpen)
            {
                string msg = Properties.Resources.SerialPortOpened + ".";
                Logger.AddLine();
                Logger.Log(msg);
                DebugStepper.ShowMessage(msg);
                this.m_SerialPort.DataReceived += this.SerialPort_DataReceived;
            }
            // TimeoutSeconds counts whole seconds; 5 gives 00:00:05 as both the default and the
            // first command's limit.
            this.TimeoutDefault = new TimeSpan(0, 0, serialConfig.TimeoutSeconds);
            this.Timeout = this.TimeoutDefault;
            // Creating the event and then setting WaitingForResponse to false leaves it set, the
            // idle state.
            this.m_EventSlim = new ManualResetEventSlim();
            this.WaitingForResponse = false;
            this.m_StopWatch = new Stopwatch();
        }

        /// <summary>
        /// Disposes the cancellation source and nulls it before the port; a second call returns at
        /// the null port check.
        /// </summary>
        public void Close()
        {
            this.m_CancellationTokenSource?.Dispose();
            this.m_CancellationTokenSource = null;
            if (this.m_SerialPort == null)
            {
                return;
            }
            if (this.m_SerialPort.IsOpen)
            {
                // Detached only when open, matching where the constructor and BaudRate attach it.
                this.m_SerialPort.DataReceived -= this.SerialPort_DataReceived;
            }
            this.m_SerialPort.Close();
            this.m_SerialPort.Dispose();
            this.m_SerialPort = null;
        }

        /// <summary>
        /// Takes the write lock recursively: a caller can Lock, issue several Writes that each
        /// re-enter it, and Unlock once, keeping other threads' commands out of the sequence;
        /// Unlock must run on the thread that called Lock.
        /// </summary>
        public void Lock()
        {
            this.m_Lock.EnterWriteLock();
        }

        public void Unlock()
        {
            this.m_Lock.ExitWriteLock();
        }

        /// <summary>
        /// Cancels the token of the current wait, and waitForResponse then throws
        /// OperationCanceledException out of Write; called while idle it has no effect, since
        /// preWrite replaces the cancelled source.
        /// </summary>
        public void Cancel()
        {
            this.m_CancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Formats with string.Format when args is non-null, so "G{0}" with 1 sends "G1"; a null
        /// array sends msg as it is, braces and all.
        /// </summary>
        public string Write(string msg, params object[] args)
        {
            return this.Write((args == null) ? msg : string.Format(msg, args));
        }

        /// <summary>
        /// Each char becomes one byte by its code, so only characters up to 255 can be sent;
        /// Convert.ToByte throws OverflowException above that.
        /// </summary>
        public string Write(string msg)
        {
            if (this.m_SerialPort == null)
            {
                throw new System.NullReferenceException("Serial port is null.");
            }
            if (!this.m_SerialPort.IsOpen)
            {
                throw new ExceptionFormattable("Serial port is not open.");
            }
            this.Lock();
            string result;
            try
            {
                // preWrite runs before the bytes go out, so the event is already reset and the
                // counts cleared when a quick reply arrives on the receive thread.
                this.preWrite(msg);
                List<byte> list = new List<byte>();
                foreach (char c in msg)
                {
                    list.Add(Convert.ToByte(c));
                }
                this.m_SerialPort.Write(list.ToArray(), 0, list.Count);
                if (!this.WaitForResponse)
                {
                    result = null;
                }
                else
                {
                    // postWrite turns a timeout into TimeoutException and a reply holding an error
                    // keyword into ErrorMessageException; otherwise it returns the reply text.
                    bool responseTimeoutError = this.waitForResponse();
                    result = this.postWrite(responseTimeoutError, msg);
                }
            }
            finally
            {
                this.Unlock();
            }
            return result;
        }

        /// <summary>
        /// Same send and wait as Write(string), but the bytes go out unchanged; it takes the same
        /// recursive write lock that Lock uses.
        /// </summary>
        public string Write(byte[] bytes)
        {
            if (this.m_SerialPort == null || !this.m_SerialPort.IsOpen)
            {
                throw new System.NullReferenceException("Serial port is not open.");
            }
            this.m_Lock.EnterWriteLock();
            string result;
            try
            {
                // Each byte becomes a char with the same code, as Write(string) sends them.
                string msg = new string(Array.ConvertAll(bytes, Convert.ToChar));
                this.preWrite(msg);
                this.m_SerialPort.Write(bytes, 0, bytes.Length);
                if (!this.WaitForResponse)
                {
                    // Returning here still runs the finally, so the lock is released.
                    return null;
                }
                bool responseTimeoutError = this.waitForResponse();
                result = this.postWrite(responseTimeoutError, msg);
            }
            finally
            {
                this.m_Lock.ExitWriteLock();
            }
            return result;
        }

        public void AddMsgToFilter(string msg)
        {
            if (this.m_SpamsToFilter.Contains(msg))
            {
                return;
            }
            this.m_SpamsToFilter.Add(msg);
        }

        public void RemoveMsgToFilter(string msg)
        {
            this.m_SpamsToFilter.Remove(msg);
        }

        /// <summary>
        /// Ignores a keyword already present by exact, case-sensitive string equality.
        /// </summary>
        public void AddErrorKeyword(string keyword)
        {
            foreach (var value in this.m_ErrorKeywords)
            {
                if (value.Keyword == keyword)
                {
                    return;
                }
            }
            this.m_ErrorKeywords.Add(new OccurenceCounter(keyword, 0));
        }

        public void ClearErrorKeywords()
        {
            this.m_ErrorKeywords.Clear();
        }

        /// <summary>
        /// Case-sensitive substring test, so keyword "ERR" matches "ERROR 12"; with no keywords the
        /// answer is false.
        /// </summary>
        public bool ContainsErrorKeyword(string msg)
        {
            foreach (var value in this.m_ErrorKeywords)
            {
                if (msg.Contains(value.Keyword))
                {
                    return true;
                }
            }
            return false;
        }

        public void ClearPermanentResponseKeywords()
        {
            this.m_PermanentResponseKeywords.Clear();
        }

        /// <summary>
        /// Occurences 0 makes the first matching message the reply, as a count of 1 already reaches
        /// it.
        /// </summary>
        public void AddPermanentResponseKeyword(string keyword)
        {
            this.AddPermanentResponseKeyword(keyword, 0);
        }

        /// <summary>
        /// Duplicates are allowed, and each entry counts its own matches.
        /// </summary>
        public void AddPermanentResponseKeyword(string keyword, int occurences)
        {
            this.m_PermanentResponseKeywords.Add(new OccurenceCounter(keyword, occurences));
        }

        public void AddTemporaryResponseKeyword(string keyword)
        {
            this.AddTemporaryResponseKeyword(keyword, 0);
        }

        /// <summary>
        /// Applies to the next command only; with Occurences 3 the reply is the third message
        /// containing the keyword, the first two being intermediates, assuming no error or
        /// permanent keyword matches first.
        /// </summary>
        public void AddTemporaryResponseKeyword(string keyword, int occurences)
        {
            this.m_TemporaryResponseKeywords.Add(new OccurenceCounter(keyword, occurences));
        }

        public void ClearIntermediaryResponses()
        {
            this.Intermediates.Clear();
        }

        #endregion Public Method

        #region Private Method

        /// <summary>
        /// Clears per-command state before sending: a source cancelled while no command ran is
        /// replaced so that stale Cancel cannot abort this command, and the intermediates, Response
        /// and permanent keyword counts are reset.
        /// </summary>
        private void preWrite(string msg)
        {
            if (this.m_SerialPort == null || !this.m_SerialPort.IsOpen)
            {
                throw new System.NullReferenceException("Serial port is not open.");
            }
            if (this.m_CancellationTokenSource.IsCancellationRequested)
            {
                this.m_CancellationTokenSource.Dispose();
                this.m_CancellationTokenSource = new CancellationTokenSource();
            }
            if (this.OnSending != null)
            {
                this.OnSending(this, msg);
            }
            this.Intermediates.Clear();
            this.Response = null;
            foreach (OccurenceCounter keyword in this.m_PermanentResponseKeywords)
            {
                keyword.Count = 0;
            }
            // Only a command that will wait arms the event and restarts the stopwatch.
            if (this.WaitForResponse)
            {
                this.WaitingForResponse = true;
                this.m_StopWatch.Restart();
            }
        }

        /// <summary>
        /// Returns true on timeout; a cancel rethrows instead of returning.
        /// </summary>
        private bool waitForResponse()
        {
            bool timedOut = false;
            bool cancelled = false;
            try
            {
                // Wait returns false on timeout; cancellation throws OperationCanceledException.
                timedOut = !this.m_EventSlim.Wait(this.Timeout, this.m_CancellationTokenSource.Token);
            }
            catch (Exception)
            {
                // Noted before the source is replaced, so finally still sees the cancel.
                cancelled = this.m_CancellationTokenSource.IsCancellationRequested;
                if (cancelled)
                {
                    this.m_CancellationTokenSource.Dispose();
                    this.m_CancellationTokenSource = new CancellationTokenSource();
                }
                throw;
            }
            finally
            {
                this.m_StopWatch.Stop();
                // With no reply, the waiting flag is dropped and WaitForResponse restored under
                // the receive lock, so a batch being dispatched sees either the old state or the
                // new one, not a mix; a reply arriving later is classed non-solicited unless it
                // holds an error keyword.
                if (timedOut || cancelled)
                {
                    try
                    {
                        this.m_DataReceivedLock.EnterWriteLock();
                        this.WaitForResponse = this.WaitForResponseDefault;
                        this.WaitingForResponse = false;
                    }
                    finally
                    {
                        this.m_DataReceivedLock.ExitWriteLock();
                    }
                }
            }
            return timedOut;
        }

        /// <summary>
        /// Runs after every awaited command, answered or timed out: temporary keywords are dropped
        /// and Timeout reset first, keeping the limit that was used for the message.
        /// </summary>
        private string postWrite(bool responseTimeoutError, string msg)
        {
            this.m_TemporaryResponseKeywords.Clear();
            TimeSpan timeout = this.Timeout;
            this.Timeout = this.TimeoutDefault;
            if (responseTimeoutError)
            {
                string text;
                switch (AppManager.CultureInfo.TwoLetterISOLanguageName)
                {
                    case "fr":
                        {
                            text = string.Format("N'a reçu aucune response appropriée à la commande '{0}' dans le temps alloué {1}\n", msg, timeout);
                            break;
                        }
                    case "en":
                    default:
                        {
                            text = string.Format("Did not receive any proper response to command '{0}' within the allocated time {1}\n", msg, timeout);
                            break;
                        }
                }
                throw new System.TimeoutException(text);
            }
            // An Error message also wakes the writer, so the reply is checked here and turned into
            // ErrorMessageException.
            if (this.ContainsErrorKeyword(this.Response))
            {
                throw new ErrorMessageException(Response);
            }
            return this.Response;
        }

        /// <summary>
        /// Feeds c to each end delimiter in list order and stops at the first match, so later
        /// delimiters skip that char; isDelimiterEnd_Dequeue does the same, which keeps both
        /// passes' match states in step.
        /// </summary>
        private bool isDelimiterEnd_Enqueue(char c)
        {
            foreach (StringDelimiter delimiter in this.m_DelimiterEnd)
            {
                if (delimiter.IsDelimiter_Enqueue(c))
                {
                    return true;
                }
            }
            return false;
        }

        private bool isDelimiterEnd_Dequeue(char c)
        {
            foreach (StringDelimiter delimiter in this.m_DelimiterEnd)
            {
                if (delimiter.IsDelimiter_dequeue(c))
                {
                    return true;
                }
            }
            return false;
        }

        private void AppManager_OnConfigChanged(object sender, EventArgs e)
        {
            SerialConfig serialConfig = ((ValraRel.MotionControlConfig_Serial)AppManager.Config.MotionControlConfig).SerialConfig;
            if (serialConfig == null)
            {
                return;
            }
            this.m_DelimiterStart = serialConfig.DelimiterRxStart;
            foreach (string delimiter in serialConfig.DelimiterRxEnd)
            {
                this.m_DelimiterEnd.Add(new StringDelimiter(delimiter));
            }
            this.m_DelimiterEnabled = serialConfig.DelimiterRxEnabled;
        }

        /// <summary>
        /// Reads exactly count bytes, turns each into the char with the same code, and returns how
        /// many messages they completed: with end marker CR LF, the bytes "OK", CR, LF, "ER" return
        /// 1 and leave "ER" queued for a later event.
        /// </summary>
        private int queueData(int count)
        {
            int result = 0;
            for (int i = 0; i < count; i++)
            {
                byte b = (byte)this.m_SerialPort.ReadByte();
                char c = Convert.ToChar(b);
                this.m_Queue.Enqueue(c);
                if (this.isDelimiterEnd_Enqueue(c))
                {
                    result++;
                }
            }
            return result;
        }

        /// <summary>
        /// <para>Returns the type of the message just parsed.</para>
        /// <para>Message type is determined via keyword detection.</para>
        /// </summary>
        private MessageType parseData(out string msg)
        {
            // Dequeues one message with its end delimiter included; queueData has already counted
            // it, so the loop stops before the queue runs dry.
            this.m_StringBuilder.Clear();
            char c;
            while (!this.isDelimiterEnd_Dequeue(c = this.m_Queue.Dequeue()))
            {
                this.m_StringBuilder.Append(c);
            }
            this.m_StringBuilder.Append(c);
            msg = m_StringBuilder.ToString();
            // Classification order: an error keyword wins whatever the state; then a message is
            // non-solicited if no command waits; then, with no keywords registered, any message is
            // the reply; otherwise keyword counts decide, and anything short of them is
            // intermediate.
            foreach (OccurenceCounter errorKeyword in this.m_ErrorKeywords)
            {
                if (msg.Contains(errorKeyword.Keyword))
                {
                    return MessageType.Error;
                }
            }
            if (!this.WaitForResponse)
            {
                return MessageType.NonSolicited;
            }
            if (!this.WaitingForResponse)
            {
                return MessageType.NonSolicited;
            }
            if (this.m_PermanentResponseKeywords.Count == 0 && this.m_TemporaryResponseKeywords.Count == 0)
            {
                return MessageType.Response;
            }
            foreach (OccurenceCounter keyword in this.m_PermanentResponseKeywords)
            {
                if (msg.Contains(keyword.Keyword))
                {
                    // Counts start again from zero with each command (preWrite).
                    ++keyword.Count;
                    // With Occurences 2 on "DONE", the first DONE message makes Count 1 and is
                    // intermediate, and the second makes 2 and is the reply.
                    if (keyword.Count >= keyword.Occurences)
                    {
                        return MessageType.Response;
                    }
                }
            }
            foreach (OccurenceCounter keyword in this.m_TemporaryResponseKeywords)
            {
                if (msg.Contains(keyword.Keyword))
                {
                    ++keyword.Count;
                    if (keyword.Count >= keyword.Occurences)
                    {
                        return MessageType.Response;
                    }
                }
            }
            return MessageType.Intermediate;
        }

        /// <summary>
        /// With start marker "&gt;" and trimming on, "a&gt;b&gt;OK" becomes "OK"; text without the
        /// marker is left whole.
        /// </summary>
        private string TrimDelimiterStart(string msg)
        {
            if (String.IsNullOrEmpty(this.m_DelimiterStart))
            {
                return msg;
            }
            if (!this.m_DelimiterEnabled)
            {
                return msg;
            }
            int index = msg.LastIndexOf(this.m_DelimiterStart);
            if (index < 0)
            {
                index = 0;
            }
            else
            {
                index += this.m_DelimiterStart.Length;
            }
            return msg.Substring(index);
        }

        /// <summary>
        /// Cuts the message before its end marker: with markers CR LF and LF, "OK" CR LF has them
        /// last at 2 and 3, so it is cut at 2 to "OK". An empty marker anywhere in the list, or
        /// trimming off, leaves the message whole.
        /// </summary>
        private string TrimDelimiterEnd(string msg)
        {
            int index = msg.Length;
            foreach (StringDelimiter delimiterObj in this.m_DelimiterEnd)
            {
                string delimiter = delimiterObj.Delimiter;
                if (String.IsNullOrEmpty(delimiter))
                {
                    return msg;
                }
                if (!this.m_DelimiterEnabled)
                {
                    return msg;
                }
                // Cuts at the earliest of the last positions of the end delimiters; an index of 0
                // leaves the message unchanged.
                int lastIndex = msg.LastIndexOf(delimiter);
                if (lastIndex >= 0 && lastIndex < index)
                {
                    index = lastIndex;
                }
            }
            if (index > 0)
            {
                msg = msg.Remove(index);
            }
            return msg;
        }

        /// <summary>
        /// Runs on the receive thread under m_DataReceivedLock, so the event handlers run there
        /// too.
        /// </summary>
        private void dispatchMessage(string msg, MessageType msgType)
        {
            switch (msgType)
            {
                case MessageType.Spam:
                    {
                        if (this.OnSpam != null)
                        {
                            this.OnSpam(this, msg);
                            break;
                        }
                        break;
                    }
                case MessageType.Response:
                case MessageType.Error:
                    {
                        // Response is stored before the event is set, so the released writer reads
                        // this message; an Error arriving while no command waits is still stored
                        // as Response but releases nothing.
                        this.Response = msg;
                        if (this.OnResponse != null)
                        {
                            this.OnResponse(this, this.Response);
                        }
                        if (this.WaitingForResponse)
                        {
                            this.WaitForResponse = this.WaitForResponseDefault;
                            this.WaitingForResponse = false;
                            return;
                        }
                        break;
                    }
                case MessageType.Intermediate:
                    {
                        // Intermediates collect until the next command's preWrite or
                        // ClearIntermediaryResponses empties the list.
                        this.Intermediates.Add(msg);
                        if (this.OnIntermediate != null)
                        {
                            this.OnIntermediate(this, msg);
                            break;
                        }
                        break;
                    }
                // NonSolicited and any other type go to OnNonSolicited.
                default:
                    {
                        if (this.OnNonSolicited != null)
                        {
                            this.OnNonSolicited(this, msg);
                            return;
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Handles one DataReceived event: queues every available byte, then dispatches each
        /// complete message in arrival order; an incomplete tail waits in the queue for the next
        /// event.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                this.m_DataReceivedLock.EnterWriteLock();
                int bytesToRead = this.m_SerialPort.BytesToRead;
                // Zero bytes ends the batch early, and the finally still releases the lock.
                if (bytesToRead == 0)
                {
                    return;
                }
                int messageCount = this.queueData(bytesToRead);
                while (messageCount-- > 0)
                {
                    string msg;
                    MessageType messageType = this.parseData(out msg);
                    msg = this.TrimDelimiterStart(msg);
                    msg = this.TrimDelimiterEnd(msg);
                    this.dispatchMessage(msg, messageType);
                }
            }
            finally
            {
                this.m_DataReceivedLock.ExitWriteLock();
            }
        }
        #endregion Private Method
    }
}
