/*
 * Holds the serial port settings plus the start and end delimiters used for sent and received
 * messages. Config encodes each delimiter string before saving and decodes it after loading. The
 * two enable flags are kept out of the XML file.
 */
using System;
using System.Collections.Generic;

namespace ValraRel
{
    [Serializable]
    public class SerialConfig
    {
        /// <summary>
        /// NonSerialized only affects the binary and SOAP formatters, and only on this field;
        /// XmlIgnore on the properties below keeps both flags out of the XML file.
        /// </summary>
        [NonSerialized]
        private bool m_DelimiterTxEnabled = true;
        private bool m_DelimiterRxEnabled = true;

        public SerialPortConfig SerialPortConfig { get; set; } = new SerialPortConfig();

        public string DelimiterRxStart { get; set; }

        public List<string> DelimiterRxEnd { get; set; }

        public string DelimiterTxStart { get; set; }

        public string DelimiterTxEnd { get; set; }

        public int TimeoutSeconds { get; set; } = 60;

        [System.Xml.Serialization.XmlIgnore]
        public bool DelimiterRxEnabled
        {
            get { return m_DelimiterRxEnabled; }
            set
            {
                // Assigning the current value returns early and changes nothing.
                if (m_DelimiterRxEnabled == value)
                {
                    return;
                }
                m_DelimiterRxEnabled = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool DelimiterTxEnabled
        {
            get { return m_DelimiterTxEnabled; }
            set
            {
                if (m_DelimiterTxEnabled == value)
                {
                    return;
                }
                m_DelimiterTxEnabled = value;
            }
        }
    }
}
