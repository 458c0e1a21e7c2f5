using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace ValraRel
{
    /// <summary>
    /// The configuration of a motion controller; each controller type has its own subclass.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(MotionControlConfig_Simulation))]
    [XmlInclude(typeof(MotionControlConfig_WMC2A_STEP))]
    [XmlInclude(typeof(MotionControlConfig_WMC2A_BLDC))]
    [XmlInclude(typeof(MotionControlConfig_TMC_5130a))]
    public abstract class MotionControlConfig
    {
        /// <summary>
        /// Gets the controller type; get-only, so it is not written to the config file.
        /// </summary>
        [Browsable(false)]
        public abstract MotionControllerType ControllerType { get; }
    }

    /// <summary>
    /// The configuration of the simulated stage.
    /// </summary>
    [Serializable]
    public class MotionControlConfig_Simulation : MotionControlConfig
    {
        public override MotionControllerType ControllerType
        {
            get { return MotionControllerType.Simulation; }
        }
    }

    /// <summary>
    /// The configuration of a controller driven through a serial port.
    /// </summary>
    [Serializable]
    public abstract class MotionControlConfig_Serial : MotionControlConfig
    {
        /// <summary>
        /// Gets or sets the serial port and its framing.
        /// </summary>
        [Browsable(false)]
        public SerialConfig SerialConfig { get; set; }
    }

    /// <summary>
    /// The configuration of an AllMotion controller.
    /// </summary>
    [Serializable]
    public abstract class MotionControlConfig_ALLMotion : MotionControlConfig_Serial
    {
        /// <summary>
        /// The AllMotion framing. The serializer replaces the whole SerialConfig on load, so these
        /// defaults are not added to the loaded delimiters.
        /// </summary>
        protected MotionControlConfig_ALLMotion()
        {
            SerialConfig = new SerialConfig
            {
                DelimiterTxStart = "/1",
                DelimiterTxEnd = "\r",
                DelimiterRxStart = "/0",
                DelimiterRxEnd = new List<string> { "\x03" }
            };
        }
    }

    /// <summary>
    /// The configuration of the WMC2A stepper controller.
    /// </summary>
    [Serializable]
    public class MotionControlConfig_WMC2A_STEP : MotionControlConfig_ALLMotion
    {
        public override MotionControllerType ControllerType
        {
            get { return MotionControllerType.WMC2A_STEP; }
        }

        /// <summary>
        /// Gets or sets the moving current (%).
        /// </summary>
        [DisplayName("CurrentMoving"), GreaterThanOrEqualToZero]
        public int CurrentMoving { get; set; } = 50;

        /// <summary>
        /// Gets or sets the holding current (%).
        /// </summary>
        [DisplayName("CurrentHolding"), GreaterThanOrEqualToZero]
        public int CurrentHolding { get; set; } = 10;

        /// <summary>
        /// Gets or sets the microsteps per step.
        /// </summary>
        [DisplayName("MicroStep"), GreaterThanZero]
        public int MicroStep { get; set; } = 256;

        /// <summary>
        /// Gets or sets the steps per full step.
        /// </summary>
        [DisplayName("StepAngle"), GreaterThanZero]
        public int StepAngle { get; set; } = 1;

        /// <summary>
        /// Gets or sets the travel per full step (µm); 1.3 mm per revolution of 200 full steps.
        /// </summary>
        [DisplayName("MechanicalConversion"), GreaterThanZero]
        public double MechanicalConversion { get; set; } = 6.5;
    }

    /// <summary>
    /// The configuration of the WMC2A brushless controller.
    /// </summary>
    [Serializable]
    public class MotionControlConfig_WMC2A_BLDC : MotionControlConfig_ALLMotion
    {
        public override MotionControllerType ControllerType
        {
            get { return MotionControllerType.WMC2A_BLDC; }
        }

        /// <summary>
        /// Gets or sets the moving current (%).
        /// </summary>
        [DisplayName("CurrentMoving"), GreaterThanOrEqualToZero]
        public int CurrentMoving { get; set; } = 50;

        [DisplayName("GainProportional"), GreaterThanOrEqualToZero]
        public int GainProportional { get; set; } = 100;

        [DisplayName("GainIntegral"), GreaterThanOrEqualToZero]
        public int GainIntegral { get; set; } = 1;

        [DisplayName("GainDerivative"), GreaterThanOrEqualToZero]
        public int GainDerivative { get; set; } = 100;
    }

    /// <summary>
    /// The configuration of the TMC5130a controller.
    /// </summary>
    [Serializable]
    public class MotionControlConfig_TMC_5130a : MotionControlConfig_ALLMotion
    {
        public override MotionControllerType ControllerType
        {
            get { return MotionControllerType.TMC_5130a; }
        }

        /// <summary>
        /// The controller's framing is line based, with no start delimiters.
        /// </summary>
        public MotionControlConfig_TMC_5130a()
        {
            SerialConfig = new SerialConfig
            {
                DelimiterTxEnd = "\n",
                DelimiterRxEnd = new List<string> { "\n" }
            };
        }
    }
}
