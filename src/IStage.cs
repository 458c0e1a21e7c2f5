using System;

namespace ValraRel
{
    /// <summary>
    /// A motorised linear stage, real or simulated. Positions and distances are in microns.
    /// </summary>
    public interface IStage : IDisposable
    {
        string Name { get; }

        bool IsInitialized { get; }

        /// <summary>
        /// Null while the drive state is unknown.
        /// </summary>
        bool? IsEnabled { get; }

        /// <summary>
        /// Null while the homing state is unknown.
        /// </summary>
        bool? IsHomed { get; }

        bool IsMoving { get; }

        event Action<bool>              OnInitializedChanged;
        event Action<bool>              OnEnabledChanged;
        event Action<bool>              OnHomedChanged;
        event EventHandler              OnMovingChanged;
        event Action<int?>              OnPositionChanged;
        event Action<int?>              OnEncoderChanged;
        event Action<Tuple<bool, bool>> OnLimitsChanged;

        void Init();

        void Enable(bool enable);

        void Home();

        void MoveAbsolute(int position);

        void MoveRelative(int distance);

        int? QueryEncoder();

        /// <summary>
        /// Item1 is the low limit and Item2 the high limit.
        /// </summary>
        Tuple<bool, bool> QueryLimits();

        int? QueryPosition();

        void Stop();
    }
}
