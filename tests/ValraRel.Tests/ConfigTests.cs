/*
 * Checks that each motion-controller config survives an XmlSerializer write and read as its own
 * derived type, keeping its settings and its receive and transmit delimiters. It also checks that
 * both encoder kinds turn their settings into microns per count. Every config test goes through
 * roundTrip, which serializes to a string and reads it back with character checking turned off.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

namespace ValraRel.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Writes and reads <paramref name="config"/> as the config file holds it, as a
        /// MotionControlConfig.
        /// </summary>
        private static MotionControlConfig roundTrip(MotionControlConfig config)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(MotionControlConfig));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, config);
            // CheckCharacters = false lets the reader accept characters and character references
            // that XML 1.0 disallows, such as control characters, instead of throwing on them.
            XmlReader reader = XmlReader.Create(new StringReader(writer.ToString()), new XmlReaderSettings { CheckCharacters = false });
            return (MotionControlConfig)serializer.Deserialize(reader);
        }

        [Fact]
        public void StepperConfig_SurvivesRoundTrip_WithOneRxEndDelimiter()
        {
            MotionControlConfig_WMC2A_STEP config = new MotionControlConfig_WMC2A_STEP { CurrentMoving = 70, CurrentHolding = 5, MicroStep = 64, StepAngle = 2, MechanicalConversion = 2.5 };
            config.SerialConfig.SerialPortConfig.PortName = "COM3";

            MotionControlConfig_WMC2A_STEP loaded = Assert.IsType<MotionControlConfig_WMC2A_STEP>(roundTrip(config));

            Assert.Equal(MotionControllerType.WMC2A_STEP, loaded.ControllerType);
            // Boxed values are compared with Equals, so each literal must match its property in
            // type as well as in value: an int 2 never equals a double 2.0 here.
            Assert.Equal(new object[] { 70, 5, 64, 2, 2.5, "COM3" },
                new object[] { loaded.CurrentMoving, loaded.CurrentHolding, loaded.MicroStep, loaded.StepAngle, loaded.MechanicalConversion, loaded.SerialConfig.SerialPortConfig.PortName });
            // XmlSerializer adds loaded items to any collection the constructor has already
            // filled, so exactly one entry shows the default delimiter was not doubled.
            Assert.Single(loaded.SerialConfig.DelimiterRxEnd);
        }

        [Fact]
        public void BrushlessConfig_SurvivesRoundTrip_WithOneRxEndDelimiter()
        {
            MotionControlConfig_WMC2A_BLDC config = new MotionControlConfig_WMC2A_BLDC { CurrentMoving = 30, GainProportional = 7, GainIntegral = 8, GainDerivative = 9 };

            MotionControlConfig_WMC2A_BLDC loaded = Assert.IsType<MotionControlConfig_WMC2A_BLDC>(roundTrip(config));

            Assert.Equal(new[] { 30, 7, 8, 9 }, new[] { loaded.CurrentMoving, loaded.GainProportional, loaded.GainIntegral, loaded.GainDerivative });
            Assert.Single(loaded.SerialConfig.DelimiterRxEnd);
        }

        [Fact]
        public void TmcConfig_SurvivesRoundTrip_WithItsLineFraming()
        {
            MotionControlConfig_TMC_5130a loaded = Assert.IsType<MotionControlConfig_TMC_5130a>(roundTrip(new MotionControlConfig_TMC_5130a()));

            Assert.Equal(MotionControllerType.TMC_5130a, loaded.ControllerType);
            // A default-built TMC config loads back with a single line-feed receive delimiter and
            // no transmit start delimiter.
            Assert.Equal(new[] { "\n" }, loaded.SerialConfig.DelimiterRxEnd);
            Assert.Null(loaded.SerialConfig.DelimiterTxStart);
        }

        [Fact]
        public void Encoders_GiveMicronsPerCount()
        {
            // 1300 microns per revolution over 2000 counts gives 0.65, and the linear resolution
            // "1/2" gives 0.5; both are compared to 10 decimal places.
            Assert.Equal(0.65, new EncoderRotary { MicronsPerRevolution = 1300, CountsPerRevolution = 2000 }.GetConversionFactor(), 10);
            Assert.Equal(0.5, new EncoderLinear { Resolution = "1/2" }.GetConversionFactor(), 10);
        }
    }
}
