/*
 * Holds the serial port parameters. The attributes control how each property appears in a property
 * grid: only PortName is editable, while BaudRate is shown read-only.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows;

namespace ValraRel
{
    [Serializable]
    public class SerialPortConfig
    {
        [DisplayName("PortName")]
        public string PortName { get; set; }

        /// <summary>
        /// Browsable(false) hides these settings from a property grid, but they are still
        /// serialized.
        /// </summary>
        [Browsable(false)]
        public Parity Parity { get; set; }

        [Browsable(false)]
        public int DataBits { get; set; } = 8;

        [Browsable(false)]
        public StopBits StopBits { get; set; } = StopBits.One;

        [Browsable(false)]
        public Handshake FlowControl { get; set; }

        [Browsable(false)]
        public bool RtsEnabled { get; set; }

        [ReadOnly(true)]
        [DisplayName("BaudRate")]
        public int BaudRate { get; set; } = 9600;

        /// <summary>
        /// The parameterless constructor lets XmlSerializer create the object; the port stays
        /// unnamed until set.
        /// </summary>
        public SerialPortConfig()
        {
            PortName = null;
        }

        public SerialPortConfig(string portName)
        {
            PortName = portName;
        }

        public override string ToString()
        {
            // Returns a fixed resource text, so a property grid shows that caption instead of the
            // port values.
            return Properties.Resources.SerialPortConfig;
        }
    }
}
