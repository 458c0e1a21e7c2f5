using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace ValraRel
{
    /// <summary>
    /// The configuration of the optional encoder.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(EncoderRotary))]
    [XmlInclude(typeof(EncoderLinear))]
    public abstract class Encoder
    {
        /// <summary>
        /// Gets the encoder type; get-only, so it is not written to the config file.
        /// </summary>
        [Browsable(false)]
        public abstract EncoderType EncoderType { get; }

        /// <summary>
        /// Returns the microns per encoder count.
        /// </summary>
        public abstract double GetConversionFactor();
    }

    /// <summary>
    /// An encoder on the motor shaft.
    /// </summary>
    [Serializable]
    public class EncoderRotary : Encoder
    {
        public override EncoderType EncoderType
        {
            get { return EncoderType.Rotary; }
        }

        /// <summary>
        /// Gets or sets the encoder counts per revolution.
        /// </summary>
        [DisplayName("CountsPerRevolution"), GreaterThanZero]
        public int CountsPerRevolution { get; set; } = 2000;

        /// <summary>
        /// Gets or sets the travel per revolution (µm).
        /// </summary>
        [DisplayName("MicronsPerRevolution"), GreaterThanZero]
        public double MicronsPerRevolution { get; set; } = 1300;

        public override double GetConversionFactor()
        {
            return MicronsPerRevolution / CountsPerRevolution;
        }
    }

    /// <summary>
    /// An encoder along the stage.
    /// </summary>
    [Serializable]
    public class EncoderLinear : Encoder
    {
        public override EncoderType EncoderType
        {
            get { return EncoderType.Linear; }
        }

        /// <summary>
        /// Gets or sets the microns per count, a number or a ratio such as "1/2".
        /// </summary>
        [DisplayName("Resolution"), Description("ResolutionDescription"), ConvertsToDouble]
        public string Resolution { get; set; } = "1";

        public override double GetConversionFactor()
        {
            // A resolution that does not parse gives NaN.
            Ratio.TryParse(Resolution, out Ratio ratio);
            return ratio.ToDouble();
        }
    }
}
