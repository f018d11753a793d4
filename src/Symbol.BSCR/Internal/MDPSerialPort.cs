/*
 * Frames bytes for a serial link as a sync byte, a port byte, a one-byte length and then that many
 * data bytes. MDPMessage builds and exposes that layout for sending, MDPMessageParser rebuilds
 * messages from incoming bytes one at a time as a state machine, and MDPSerialPort joins both to a
 * SerialPort. Received bytes go from the port's DataReceived event through one shared parser, and
 * each completed message is passed to OnMDPMessage. Open has to be called first, since it opens
 * the port and attaches the receive handler.
 */
using System;
using System.IO.Ports;

namespace Symbol.BSCR.Internal
{
    #region MDPMessage & MDPMessageParser
    #region MDPMessage and delegate
    /// <summary>
    /// Represents an MDP (Multiplexed Data Protocol) message; 
    /// note that this is NOT the parser for this protocol. 
    /// That is a seperate class, 
    /// and this is only used to write messages to the serial port.
    /// </summary>    
    internal class MDPMessage
    {
        /// <summary>
        /// Every frame starts with this byte; the header fields sit at fixed offsets 0, 1 and 2,
        /// and data starts at offset 3.
        /// </summary>
        internal const byte SyncByte = 0x21;
        internal const int IndexSyncByte = 0x00;
        internal const int IndexPort = 0x01;
        internal const int IndexLength = 0x02;
        internal const int IndexData = 0x03;

        #region Constructors
        internal MDPMessage()
        {
            this.Create(0, null);
        }

        internal MDPMessage(byte port)
        {
            this.Create(port, null);
        }

        internal MDPMessage(byte port, byte[] data)
        {
            this.Create(port, data);
        }
        #endregion

        /// <summary>
        /// Holds the whole frame, header included; every constructor fills it through Create, so it
        /// is at least three bytes long after construction.
        /// </summary>
        protected byte[] m_message;

        #region Properties
        internal byte[] Message
        {
            get { return this.m_message; }
        }

        /// <summary>
        /// Copies the bytes after the three-byte header into a new array; for a header-only frame
        /// this is an empty array rather than null.
        /// </summary>
        internal byte[] Data
        {
            get
            {
                byte[] result = null;

                if (this.m_message != null)
                {
                    result = new byte[this.m_message.Length - MDPMessage.IndexData];

                    for (int k = 0; k < result.Length; k++)
                    {
                        result[k] = this.m_message[MDPMessage.IndexData + k];
                    }
                }

                return result;
            }
        }

        internal byte Port
        {
            get { return this.m_message[MDPMessage.IndexPort]; }
        }

        /// <summary>
        /// Example: a frame carrying 5 data bytes is 8 bytes long, so this returns 5.
        /// </summary>
        internal int DataLength
        {
            get { return this.m_message.Length - MDPMessage.IndexData; }
        }

        internal int MessageLength
        {
            get { return this.m_message.Length; }
        }
        #endregion
        
        #region Create
        /// <summary>
        /// Sizes the buffer as header plus data, writes the sync and port bytes, then the length
        /// byte and a copy of the data; with null data it builds a three-byte frame whose length
        /// field is zero.
        /// </summary>
        protected void Create(byte port, byte[] data)
        {
            int length = MDPMessage.IndexData;

            if (data != null)
            {
                length += data.Length;
            }

            this.m_message = new byte[length];

            this.m_message[MDPMessage.IndexSyncByte] = MDPMessage.SyncByte;
            this.m_message[MDPMessage.IndexPort] = port;

            if (data != null)
            {
                this.m_message[MDPMessage.IndexLength] = (byte)data.Length;

                for (int k = 0; k < data.Length; k++)
                {
                    this.m_message[MDPMessage.IndexData + k] = data[k];
                }
            }
            else
            {
                this.m_message[MDPMessage.IndexLength] = 0;
            }
        }
        #endregion

        /// <summary>
        /// Writes each byte as two hex digits joined by single spaces with no trailing space, so a
        /// header-only frame for port 3 reads "21 03 00"; the last byte is appended after the loop
        /// to avoid the trailing space.
        /// </summary>
        public override string ToString()
        {
            string text = "";

            if (this.m_message != null)
            {
                int k;

                for (k = 0; k < this.m_message.Length - 1; k++)
                {
                    text += this.m_message[k].ToString("X2") + " ";
                }

                text += this.m_message[k].ToString("X2");
            }

            return text;
        }
    }
    #endregion

    #region MDPMessageParser
    /// <summary>
    /// Parser to process the presence range of bytes (i.e. state machine) for 
    /// recieving MDP messages.
    /// </summary>
    internal class MDPMessageParser
    {
        internal MDPMessageParser() 
        {

        }

        internal enum ParseState : byte
        {
            WaitSync = 0,
            WaitPort = 1,
            WaitLength = 2,
            WaitData = 3,
            Complete = 4,
        }

        /// <summary>
        /// Parser state persists between calls, so a frame may be split across several DataReceived
        /// batches; it starts at WaitSync, the enum's zero value.
        /// </summary>
        private ParseState state;

        private byte port;

        private byte length;
        private byte lengthRead;

        private byte[] data;

        /// <summary>
        /// Returns a MDPMessage upon the successful parse of a full message, 
        /// or null otherwise.
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        internal MDPMessage Parse(byte b)
        {
            MDPMessage result = null;

            switch (this.state)
            {
                case ParseState.WaitSync:
                    // Any byte other than SyncByte is dropped here, which lets the parser find the
                    // start of the next frame after stray bytes.
                    this.state = ParseState.WaitSync;

                    if (b == MDPMessage.SyncByte)
                    {
                        this.state = ParseState.WaitPort;
                    }

                    break;

                case ParseState.WaitPort:
                    this.port = b;
                    this.state = ParseState.WaitLength;
                    break;

                case ParseState.WaitLength:
                    this.length = b;

                    // A zero length completes a header-only message at once; otherwise a buffer of
                    // exactly that many bytes is allocated for the data.
                    if (this.length > 0)
                    {
                        this.data = new byte[this.length];
                        this.lengthRead = 0;
                        this.state = ParseState.WaitData;
                    }
                    else
                    {
                        result = new MDPMessage(this.port);
                        this.state = ParseState.WaitSync;
                    }
                    break;

                case ParseState.WaitData:
                    this.data[this.lengthRead++] = b;

                    // Example: the bytes 21 02 02 AA BB yield, on BB, a message for port 2 with
                    // data AA BB, and the parser goes back to waiting for a sync byte.
                    if (this.lengthRead == this.length)
                    {
                        // A fresh data buffer is allocated for each frame, and Create also copies
                        // it, so a returned message does not share bytes with later parsing.
                        result = new MDPMessage(this.port, this.data);
                        this.state = ParseState.WaitSync;
                    }
                    break;
            }

            return result;
        }

    }
    #endregion
    #endregion

    #region MDPSerialPort

    internal class MDPSerialPort
    {
        #region Delegate for MDP Message
        /// <summary>
        /// Delegate called upon the successful receive *and parse* of a full 
        /// MDP message. 
        /// </summary>
        /// <param name="msg"></param>
        internal delegate void MDPMessageHandler(MDPMessage msg);
        #endregion

        #region Fields
        protected static readonly string DefaultCOMPort = "COM1";
        protected const int DefaultBaudRate = 9600;

        private SerialPort _port;
        internal SerialPort Port
        {
            get { return this._port; }
            private set { this._port = value; }
        }

        private MDPMessageParser parser = new MDPMessageParser();

        #region Event Related Fields
        internal event MDPMessageHandler OnMDPMessage;
        #endregion
        #endregion

        #region Constructors
        internal MDPSerialPort()
        {
            this.Port = new SerialPort(MDPSerialPort.DefaultCOMPort, MDPSerialPort.DefaultBaudRate);
            // Assigning the empty default handler keeps OnMDPMessage non-null, so DataReceived can
            // invoke it without a null check; handlers added later with += run after it.
            this.OnMDPMessage = DefaultOnMDPMessage;
        }

        internal MDPSerialPort(string portName, int baudRate)
        {
            this.Port = new SerialPort(portName, baudRate);
            this.OnMDPMessage = DefaultOnMDPMessage;
        }
        #endregion

        #region Methods
        #region Open & Close
        internal void Open()
        {
            this.Port.Open();

            this.Port.DataReceived += new SerialDataReceivedEventHandler(this.DataReceived);
        }

        internal void Close()
        {
            // Removing with a new delegate instance works because delegate equality compares the
            // target object and method.
            this.Port.DataReceived -= new SerialDataReceivedEventHandler(this.DataReceived);

            this.Port.Close();
        }
        #endregion

        #region Send
        internal void Send(MDPMessage msg)
        {
            this.Port.Write(msg.Message, 0, msg.MessageLength);
        }
        #endregion

        #region Receive
        /// <summary>
        /// Default handler for receiving an MDP message; simply throws the 
        /// message away.
        /// </summary>
        /// <param name="msg"></param>
        protected void DefaultOnMDPMessage(MDPMessage msg)
        {

        }

        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Keeps draining until the buffer is empty, since more bytes may arrive while earlier
            // ones are being parsed; this handler runs on the SerialPort event thread, not the UI
            // thread.
            while (this.Port.BytesToRead > 0)
            {
                byte[] data = new byte[this.Port.BytesToRead];

                // Read may return fewer bytes than requested, so only the first numRead bytes are
                // fed to the parser.
                int numRead = this.Port.Read(data, 0, data.Length);

                MDPMessage msg = null;
                for (int k = 0; k < numRead; k++)
                {
                    msg = this.parser.Parse(data[k]);

                    if (msg != null)
                    {
                        this.OnMDPMessage(msg);
                    }
                }
            }
        }
        #endregion
        #endregion
    }
    #endregion
}
