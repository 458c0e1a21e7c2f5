/*
 * Simulates a stage in memory with no hardware: enabling, homing and moves only change fields
 * after timed sleeps. Every query reports the current fields and raises its change event on each
 * call. Home and the move methods block the caller and check IsMoving between steps, so a Stop
 * from another thread ends them early. Position is null until Enable(true) or a finished Home, and
 * the move methods do nothing while it is null.
 */
using System;
using System.Threading;
using System.Windows;

namespace ValraRel
{
    public class Stage_Dummy : IStage, IDisposable
    {
        #region Member Variables
        private bool m_IsInitialized;
        private bool? m_IsEnabled;
        private bool? m_IsHomed;
        private bool m_IsMoving;
        private int? m_Position;
        /// <summary>
        /// Both limits start true; homing drops the low limit to false for one second, and moves
        /// set it from the sign of the position.
        /// </summary>
        private bool m_LimitLow = true;
        private bool m_LimitHigh = true;
        #endregion//Member Variables

        #region IStage Props
        public string Name
        {
            get
            {
                // The simulated stage has no name; callers receive null.
                return null;
            }
        }

        public bool IsInitialized
        {
            set
            {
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
                        Application.Current.Dispatcher.BeginInvoke(OnMovingChanged, new object[]{this, EventArgs.Empty});
                    }
                }
            }
            get { return m_IsMoving; }
        }
        #endregion//IStage Props

        #region Events
        public event Action<bool>       OnInitializedChanged;
        public event Action<bool>       OnEnabledChanged;
        public event Action<bool>       OnHomedChanged;
        public event EventHandler       OnMovingChanged;
        public event Action<int?>       OnPositionChanged;
        public event Action<int?>       OnEncoderChanged;
        public event Action<Tuple<bool, bool>>  OnLimitsChanged;
        #endregion//Events

        #region Constructors
        #endregion//Constructors

        #region IStage Public Methods
        public void Init()
        {
            // Setting false first means that Init on an already initialized stage raises the
            // initialized event twice, false then true.
            IsInitialized = false;

            string str = "Init";
            Logger.AddLine();
            Logger.Log(str);

            DebugStepper.ShowMessage(str);

            IsInitialized = true;
            IsEnabled = false;
            IsHomed = false;
            // Position is cleared without an event and stays null until Enable(true) or Home sets
            // it.
            m_Position = null;
        }

        public void Enable(bool enable)
        {
            string str = Properties.Resources.TheSoftwareIsInSimulationMode + "";
            Logger.AddLine();
            Logger.Log(str);

            DebugStepper.ShowMessage(str);

            // Enabling places the stage at 0 without homing it, so moves work after Enable(true)
            // alone; disabling also clears the homed state and the position.
            IsEnabled = enable;
            if (enable)
            {
                m_Position = 0;
            }
            else
            {
                IsHomed = false;
                m_Position = null;
            }
        }

        public void Home()
        {
            string str = Properties.Resources.TheSoftwareIsInSimulationMode + "";
            Logger.AddLine();
            Logger.Log(str);

            DebugStepper.ShowMessage(str);

            // Homing enables the stage itself, so it works from any prior state.
            IsHomed = false;
            IsEnabled = true;

            IsMoving = true;
            // Ten 200 ms checks give about two seconds of simulated travel; a Stop during that
            // time leaves the position null and homed false.
            for (int i = 0; i < 10; i++)
            {
                Thread.Sleep(200);
                if (!IsMoving)
                {
                    m_Position = null;
                    return;
                }
            }
            // The low limit reads false for one second, a window a polling caller can observe;
            // Stop is no longer checked from here on.
            m_LimitLow = false;
            Thread.Sleep(1000);
            m_LimitLow = true;
            IsMoving = false;

            m_Position = 0;
            IsHomed = true;
        }

        public void MoveAbsolute(int position)
        {
            // No enabled or homed check is made; a known position is the only requirement.
            if (!m_Position.HasValue)
            {
                return;
            }

            int start_position = m_Position.Value;
            int steps = 10;
            // Travel is split into ten equal steps. For example, from 0 to 1000 the position reads
            // 100, 200, ... 1000 at 200 ms intervals, and a Stop leaves it at the last step
            // reached.
            double delta = (double)(position - start_position) / steps;

            IsMoving = true;
            for (int i = 0; i < steps; i++)
            {
                Thread.Sleep(200);
                m_Position = (int)(start_position + (i + 1) * delta);
                m_LimitLow = m_Position >= 0;
                if (!IsMoving)
                {
                    return;
                }
            }
            // The target is assigned exactly at the end, replacing the truncated value of the last
            // step.
            m_Position = position;
            IsMoving = false;
        }

        public void MoveRelative(int distance)
        {
            if (!m_Position.HasValue)
            {
                return;
            }

            int start_position = m_Position.Value;
            int steps = 10;
            double delta = (double)(distance) / steps;

            IsMoving = true;
            for (int i = 0; i < steps; i++)
            {
                Thread.Sleep(200);
                // The cast truncates toward zero and no exact final assignment follows. For
                // example, from 0 with distance -5 the steps read 0, -1, -1, -2, ... and the last
                // one reads -5; the low limit turns false once the position is negative.
                m_Position = (int)(start_position + (i + 1) * delta);
                m_LimitLow = m_Position >= 0;
                if (!IsMoving)
                {
                    return;
                }
            }
            IsMoving = false;
        }

        public int? QueryEncoder()
        {
            int? enc = null;

            string str = String.Format("Enc = {0}", enc);
            Logger.AddLine();
            Logger.Log(str);

            DebugStepper.ShowMessage(str);

            // The simulation has no encoder, so the reading is always null, and the event fires on
            // every call rather than only on a change.
            OnEncoderChanged?.Invoke(enc);

            return enc;
        }

        public Tuple<bool, bool> QueryLimits()
        {
            Tuple<bool, bool> limits = new Tuple<bool, bool>(m_LimitLow, m_LimitHigh);

            string str = String.Format("Limits = ({0},{1})", m_LimitLow, m_LimitHigh);
            Logger.AddLine();
            Logger.Log(str);

            DebugStepper.ShowMessage(str);

            // Raised on every call, not only when the limits differ.
            OnLimitsChanged?.Invoke(limits);

            return limits;
        }

        public int? QueryPosition()
        {
            int? pos = m_Position;

            string str = String.Format("Pos = {0}", pos);
            Logger.AddLine();
            Logger.Log(str);

            DebugStepper.ShowMessage(str);

            // Raised on every call, even when the position is unchanged or null.
            OnPositionChanged?.Invoke(pos);

            return pos;
        }

        public void Stop()
        {
            // Only clears the flag; a running Home or move notices it at its next 200 ms check.
            IsMoving = false;
        }
        #endregion//IStage Methods

        #region IDisposable
        /// <summary>
        /// Nothing to release; the simulation holds no port.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion//IDisposable
    }
}
