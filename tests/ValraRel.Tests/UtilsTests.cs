/*
 * Covers delimiter escaping and wrapping, stateful delimiter detection over a character stream,
 * the editor's validation attributes, Ratio parsing, the enum combo box view model,
 * culture-dependent descriptions and the file logger. DelimiterUtils.StartDelimiter and
 * EndDelimiter are static, so the values set here persist for later code in the same process.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ValraRel.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void DelimiterUtils_EncodingRoundTrips_AndDecorateWrapsOnce()
        {
            string delimiters = "\r\n\x03";
            // Each control character becomes a backslash escape: CR as \r, LF as \n and 0x03 as
            // \3. Decoding gives back the exact string.
            Assert.Equal("\\r\\n\\3", DelimiterUtils.SerializationEncode(delimiters));
            Assert.Equal(delimiters, DelimiterUtils.SerializationDecode(DelimiterUtils.SerializationEncode(delimiters)));

            DelimiterUtils.StartDelimiter = "/1";
            DelimiterUtils.EndDelimiter = "\r";
            Assert.Equal("/1Q\r", DelimiterUtils.Decorate("Q"));
            // Text that already starts and ends with the delimiters is returned as is, not wrapped
            // a second time.
            Assert.Equal("/1Q\r", DelimiterUtils.Decorate("/1Q\r"));
        }

        [Fact]
        public void StringDelimiter_FindsCrLf_AlsoAfterAStrayCr_InBothPasses()
        {
            foreach (string text in new[] { "ab\r\n", "ab\r\r\n" })
            {
                // A fresh instance is made for each text because both methods take one character
                // at a time and keep state between calls. The second text puts a stray CR before
                // the CR LF, and the match must still be found.
                StringDelimiter delimiter = new StringDelimiter("\r\n");
                bool[] enqueued = Array.ConvertAll(text.ToCharArray(), delimiter.IsDelimiter_Enqueue);
                bool[] dequeued = Array.ConvertAll(text.ToCharArray(), delimiter.IsDelimiter_dequeue);

                // Only the final LF reports true: index 3 for "ab\r\n" and index 4 for "ab\r\r\n".
                // The dequeue pass on the same instance must give the identical array.
                Assert.Equal(new[] { text.Length - 1 }, Enumerable.Range(0, text.Length).Where(i => enqueued[i]));
                Assert.Equal(enqueued, dequeued);
            }
        }

        [Fact]
        public void ValidationAttributes_AndRatio_RefuseWhatTheEditorRefuses()
        {
            // Zero is the boundary: GreaterThanZero refuses it, and GreaterThanOrEqualToZero
            // accepts it.
            Assert.False(new GreaterThanZero().IsValid(0));
            Assert.True(new GreaterThanZero().IsValid(0.5));
            Assert.True(new GreaterThanOrEqualToZero().IsValid(0));
            Assert.False(new GreaterThanOrEqualToZero().IsValid(-1.0));

            ConvertsToDoubleAttribute convertsToDouble = new ConvertsToDoubleAttribute();
            Assert.True(convertsToDouble.IsValid("3/4"));
            Assert.False(convertsToDouble.IsValid("3/0"));
            Assert.False(convertsToDouble.IsValid("abc"));

            Assert.True(Ratio.TryParse("3/4", out Ratio ratio));
            Assert.Equal(0.75, ratio.ToDouble());
            Assert.False(Ratio.TryParse("3/0", out ratio));
            Assert.False(Ratio.TryParse("abc", out ratio));
            // After a failed TryParse, including a zero denominator, the out Ratio converts to
            // NaN.
            Assert.True(double.IsNaN(ratio.ToDouble()));
        }

        [Fact]
        public void ViewModelComboBox_SelectsByValueOrIndex_AndRefusesNonEnums()
        {
            ViewModel_ComboBox byValue = new ViewModel_ComboBox(EncoderType.Linear, "caption", "text");
            Assert.Equal(EncoderType.Linear, byValue.ViewModel_EnumValue);
            // EncoderType offers three entries, so index 3 below is out of range and selects
            // nothing instead of throwing.
            Assert.Equal(3, byValue.ViewModel_EnumDescriptorList.Count);

            ViewModel_ComboBox byIndex = new ViewModel_ComboBox(typeof(MotionControllerType), (int)MotionControllerType.Simulation, "caption", "text");
            Assert.Equal(MotionControllerType.Simulation, byIndex.ViewModel_EnumValue);
            Assert.Equal(MotionControllerType.WMC2A_STEP.GetDescription(), byIndex.ViewModel_EnumDescriptorList[1].Description);

            Assert.Null(new ViewModel_ComboBox(typeof(EncoderType), 3, "caption", "text").ViewModel_EnumValue);
            Assert.Throws<ArgumentException>(() => new ViewModel_ComboBox(typeof(int), 0, "caption", "text"));
        }

        [Fact]
        public void Description_UnderFrenchCulture_ComesFromFrenchResources()
        {
            // CurrentUICulture belongs to the thread, which the test runner may reuse, so it is
            // saved here and restored in finally.
            CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
                Assert.Equal("AllMotion WMC2A stepper", MotionControllerType.WMC2A_STEP.GetDescription());
                // GetDescription reads the culture at each call, so after the switch the same
                // value gives the French text.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr");
                Assert.Equal("AllMotion WMC2A pas à pas", MotionControllerType.WMC2A_STEP.GetDescription());
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = saved;
            }
        }

        [Fact]
        public void Logger_CreatesItsFolder_AndAppendsTheEntry()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The log file sits in a subfolder that does not exist yet, so Open must create it.
            string filename = Path.Combine(folder, "Log", "Log.txt");
            try
            {
                Logger.Open(filename);
                Logger.AddLine();
                Logger.Log("Pos = 42");
                Logger.Close();
                // Log after Close must not reach the file.
                Logger.Log("after close");

                string text = File.ReadAllText(filename);
                Assert.Contains("Pos = 42", text);
                Assert.DoesNotContain("after close", text);
            }
            finally
            {
                // Deletes the unique temp folder recursively, log file included, even when an
                // assertion fails.
                Directory.Delete(folder, true);
            }
        }
    }
}
