using System.ComponentModel;

namespace ValraRel
{
    /// <summary>
    /// The kind of a message received by the SerialPortWrapper.
    /// </summary>
    public enum MessageType
    {
        Spam,
        Response,
        Error,
        Intermediate,
        NonSolicited
    }

    /// <summary>
    /// The homing method of the user's configuration; Limit is the fallback when no encoder is
    /// fitted.
    /// </summary>
    public enum HomingMethod
    {
        Limit,
        LimitThenIndex
    }

    /// <summary>
    /// The user interface languages; auto follows the system's culture.
    /// </summary>
    public enum LanguageSupported
    {
        auto,
        en,
        fr
    }

    /// <summary>
    /// The formats the config file can be written in.
    /// </summary>
    public enum XmlFormat
    {
        Soap,
        Xml,
        XmlWithoutSelfClosingTag,
        XmlWithOptions
    }

    /// <summary>
    /// The motion controllers; each Description is a resource key. Simulation stays first.
    /// </summary>
    public enum MotionControllerType
    {
        [Description("ControllerSimulation")]
        Simulation,
        [Description("ControllerWMC2A_STEP")]
        WMC2A_STEP,
        [Description("ControllerWMC2A_BLDC")]
        WMC2A_BLDC,
        [Description("ControllerTMC_5130a")]
        TMC_5130a
    }

    /// <summary>
    /// The encoders; each Description is a resource key. None stays first.
    /// </summary>
    public enum EncoderType
    {
        [Description("EncoderNone")]
        None,
        [Description("EncoderRotary")]
        Rotary,
        [Description("EncoderLinear")]
        Linear
    }
}
