using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;
using Symbol.BSCR.Internal;

namespace Symbol.BSCR
{
    [CLSCompliant(false)]
    public class BSCR
    {
        // enum for different devices
        public enum Peripheral
        {
            /// <summary>
            /// Enable casts these values straight to BSCRDLL.BSCR_PERIPHERAL, so each number must
            /// stay equal to its native counterpart.
            /// </summary>
            FP_READER = 1,      // Fingerprint reader
            SC_READER = 2,      // Smartcard Reader
            BOTH_READER = 3,    // Both readers
            FP_READER_CYPRESS = 4,        // Fingerprint Cypress reader
            SC_READER_CYPRESS = 5,        // Smartcard Cypress Reader
        }
        // Base reader states
        public enum State
        {
            /// <summary>
            /// Native integers are cast to State in the state callback and in GetBSCRState, so
            /// members must not be reordered or inserted: each one's value is its position counted
            /// from 0.
            /// </summary>
            INVALID = 0,
            CLOSED,
            OPENING,
            POWERED_ON,
            OPEN,
            SUSPENDED,
            VERSION_IN_PROGRESS,
            DOWNLOAD_IN_PROGRESS,
            FP_OPENING,
            FP_ENABLED,
            SC_OPENING,
            SC_ENABLED,
            BOTH_OPENING,
            BOTH_ENABLED,
            FP_CYPRESS_OPENING,
            FP_CYPRESS_ENABLED,
            SC_CYPRESS_OPENING,
            SC_CYPRESS_ENABLED,
        };
        // All return codes
        public enum Status 
        { 
            /// <summary>
            /// Every native return code is cast to Status, and the wrappers also return
            /// E_INTERNAL_ERROR when a managed exception is caught, so this order fixes the meaning
            /// of each code.
            /// </summary>
            S_SUCCESS = 0, 
            E_NOT_READY, 
            E_INTERNAL_ERROR, 
            E_FAILED 
        };
        //All fingerprint states
        public enum FingerPrintState
        {
            Closed = 0,
            Initializing,
            Initialized,
            Authenticated,
            Opening,
            Opened = 8,
            Ready = 10
        };

        internal const int NO_PERIPHERAL = 0;

        // static reference to the most recently created instance of the class
        private static BSCR last_this;

        #region Delegates for native DLL callbacks
        // Setup delegate for the status update callback
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void BSCRDLL_StatusUpdateDelegate(IntPtr ptr);
        // Keep track of last delegate to avoid garbage collection
        private static MulticastDelegate statusUpdateDelegate = null;

        // Setup delegate for the state changed callback
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void BSCRDLL_StateChangedDelegate(int state);
        // Keep track of last delegate to avoid garbage collection
        private static MulticastDelegate stateChangeDelegate = null;

        #endregion

        #region Private member variables
        // Member variables
        private FingerPrintManager fp;

        private Form CallerForm = null;
        #endregion

        #region Public properties

        /// <summary>
        /// Timeout in the number of seconds for asynchronous open. 
        /// 
        /// This is the timeout for the scanner to authenticate the config file. 
        /// </summary>
        public int TimeoutSecs
        {
            // Both accessors go straight to the native library; the value is not cached here.
            get { return BSCRDLL.BSCR_GetTimeout(); }
            set { BSCRDLL.BSCR_SetTimeout(value); }
        }
        /// <summary>
        /// Retrieves the initialization timeout consumers should wait until giving
        /// up on initializing the fingerprint reader.
        /// A value of 0 means no timeout.
        /// </summary>
        /// <value>Number of milliseconds to wait until giving up on initialization</value>
        /// <remarks>
        /// Set this value with the BSCR class's FingerPrintInitTimeout setter.
        /// </remarks>
        public int FingerPrintInitTimeout
        {
            get
            {
                // A null fp makes the getter report 0 and the setter do nothing.
                return (this.fp != null) ? this.fp.InitializeTimeoutMilliseconds : 0;
            }
            set
            {
                if (this.fp != null)
                {
                    this.fp.InitializeTimeoutMilliseconds = value;
                }
            }
        }
        /// <summary>
        /// Application setting desired download action.
        /// 
        /// Note that this value does not control whether the file is downloaded, 
        /// but specifies to the library if the download is necessary. 
        /// 
        /// To actually download, you must explicitly call DownloadFile() in response to
        /// a DOWNLOAD_START. 
        /// 
        /// To monitor download progress, call GetDownloadInfo. 
        /// 
        /// Default is false.
        /// </summary>
        public bool DownloadConfigFile
        {
            get { return BSCRDLL.BSCR_GetDownloadReq(); }
            set { BSCRDLL.BSCR_SetDownloadReq(value); }
        }

        #endregion 

        #region Events

        // Event to notify clients when something occurs within the CR 
        public event EventHandler<Symbol.BSCR.BSCRStatusUpdatedEventArgs> StatusUpdated;
        // Event to notify clients about smartcard state changes in the CR 
        public event EventHandler<BSCRStateChangedEventArgs> BSCRStateChanged;

        // Event to notify clients if SmartCard is ready to be Processed
        public event EventHandler SmartCardReady;
        // Event to notify clients if fingerprint state changed
        public event EventHandler<FingerPrintStateChangedEventArgs> FingerPrintStateChanged;

        #endregion 
        #region Constructors

        /// <summary>
        /// Creating another BSCR repoints last_this and replaces both static delegates, so native
        /// callbacks then reach only the newest instance.
        /// </summary>
        public BSCR()
        {
            // set so there's a way for the native DLL callback to access the class
            BSCR.last_this = this;
            this.fp = new FingerPrintManager();

            // Host window handle; if is null, then event threads run loose
            this.CallerForm = null;

            // Set default values
            this.TimeoutSecs = 20;// seconds

            // Set up our callbacks for status updates and smart card state changes
            BSCR.statusUpdateDelegate = new BSCRDLL_StatusUpdateDelegate(StatusUpdatedCallback);
            // The delegates are kept in static fields so the garbage collector cannot reclaim them
            // while native code still holds their function pointers.
            BSCR.stateChangeDelegate = new BSCRDLL_StateChangedDelegate(BSCRStateChangedCallback);
            BSCRDLL.BSCR_AddStatusMessageHandler(BSCR.statusUpdateDelegate);
            BSCRDLL.BSCR_AddStateChangeHandler(BSCR.stateChangeDelegate);

            //Add event handler for the finger print state change and updated events
            this.fp.StatusUpdated += new EventHandler<Symbol.BSCR.BSCRStatusUpdatedEventArgs>(StatusUpdatedRelay);
            // Fingerprint events are relayed through this object's RaiseEvent, so they follow the
            // same CallerForm marshalling as native events.
            this.fp.StateChanged += new EventHandler<FingerPrintStateChangedEventArgs>(FingerPrintStateChangedRelay);
        }


        public BSCR(Form callerForm)
            : this()
        {
            // The parameterless constructor runs first, so the callbacks are already registered
            // before CallerForm is set. Any callback arriving in between runs on the native
            // thread.
            this.CallerForm = callerForm;
        }


        public BSCR(bool fDownload, int dwTimeoutSecs)
            : this(null, fDownload, dwTimeoutSecs) { }
        /// <summary>
        /// These overloads have no form, so events are raised directly on the thread that fires
        /// them.
        /// </summary>
        public BSCR(int dwTimeoutSecs)
            : this(null, false, dwTimeoutSecs) { }
        /// <summary>
        /// The timeout passed here is 0, which replaces the default of 20 seconds set by the
        /// parameterless constructor.
        /// </summary>
        public BSCR(bool fDownload)
            : this(null, fDownload, 0) { }

        public BSCR(Form callerForm, bool fDownload, int dwTimeoutSecs)
            : this(callerForm)
        {
            // Set default application configuration
            this.DownloadConfigFile = fDownload;
            // Runs after the chained constructors, so these values override the 20 second default.
            this.TimeoutSecs = dwTimeoutSecs;
        }
        #endregion 

        #region Event Handlers

        /// <summary>
        /// Status updated event, relays events from low-level DLL class.
        /// </summary>
        private void StatusUpdatedRelay(object sender, BSCRStatusUpdatedEventArgs e)
        {
            RaiseStatusUpdated(e.Message);
        }
        // This is the callback function used by the native DLL
        // The ptr parameter is a string pointer which we convert back to a String then output
        // Note that we have to use a static function to handle this
        private static void StatusUpdatedCallback(IntPtr ptr)
        {
            // The native message is read as a fixed 64-byte block, so ptr must point to at least
            // 64 readable bytes.
            byte[] temp = new byte[64];
            try
            {
                Marshal.Copy(ptr, temp, 0, 64);
                // Forcing a zero at index 60 limits the message to 60 ASCII characters even when
                // the native buffer has no terminator.
                temp[60] = 0;        // terminate the string in memory, in any case!
                // this will return the # of bytes parsed
                int len = 0;
                // len stops at the first zero byte. Because of the forced terminator it never goes
                // past 60. A 5-character message followed by a zero gives len = 5.
                for (; temp[len] != 0 && len < 63; len++);
                string strMessage = System.Text.Encoding.ASCII.GetString(temp, 0, len);
                last_this.RaiseStatusUpdated(strMessage);
            }
            catch (Exception e)
            {
                // Copy or decode failures become a status message, so no exception escapes into
                // native code.
                last_this.RaiseStatusUpdated("Exception in StatusUpdatedCallback: ", e.Message);
            }
        }
        // Sender for status updated messages
        private void RaiseStatusUpdated(params string[] message)
        {
            RaiseEvent(this.StatusUpdated, new BSCRStatusUpdatedEventArgs(string.Concat(message)));
        }

        /// <summary>
        /// BSCR State update event handler, relays events from low-level DLL class and notifies clients.  
        /// Also handles auto opening and closing of the fingerprint reader.
        /// </summary>
        private void BSCRStateChangedRelay(object sender, BSCRStateChangedEventArgs e)
        {
            //let the consumer know
            RaiseBSCRStateChanged(e.State);

            // Subscribers see the new state before the fingerprint reader is opened or closed
            // below.
            switch (e.State)
            {
                case State.INVALID:
                case State.CLOSED:
                case State.SUSPENDED:
                    this.fp.CloseFingerprintReader();
                    break;

                case State.FP_ENABLED:
                    //open the fingerprint reader so we can start taking/authing fprints
                    try
                    {
                        if (!this.fp.OpenFingerprintReader())
                        {
                            throw new Exception("Unknown error.");
                        }
                    }
                    catch (FingerPrintManagerException fpException)
                    {
                        // Open failures are reported through StatusUpdated and never thrown, so a
                        // native state change always completes.
                        this.RaiseStatusUpdated("There was a problem opening the fingerprint reader: ", fpException.Message, " Return code: ", fpException.ReturnCode.ToString(), " Return code description: ", FingerPrint.GetReturnCodeErrorMsg(fpException.ReturnCode));
                    }
                    catch (Exception fpException)
                    {
                        this.RaiseStatusUpdated("There was a problem opening the fingerprint reader: ", fpException.Message);
                    }
                    break;
                case State.SC_ENABLED:
                    //raise the SmartCardReady event
                    RaiseEvent(this.SmartCardReady, new EventArgs());
                    break;

                // SmartCardReady is raised after the try block, so it fires even when opening the
                // fingerprint reader fails.
                case State.BOTH_ENABLED:
                    try
                    {
                        if (!this.fp.OpenFingerprintReader())
                        {
                            throw new Exception("Unknown error.");
                        }
                    }
                    catch (FingerPrintManagerException fpException)
                    {
                        this.RaiseStatusUpdated("There was a problem opening the fingerprint reader: ", fpException.Message, " Return code: ", fpException.ReturnCode.ToString(), " Return code description: ", FingerPrint.GetReturnCodeErrorMsg(fpException.ReturnCode));
                    }
                    catch (Exception fpException)
                    {
                        this.RaiseStatusUpdated("There was a problem opening the fingerprint reader: ", fpException.Message);
                    }
                    //raise the SmartCardReady event
                    RaiseEvent(this.SmartCardReady, new EventArgs());
                    break;
            }
        }
        // This is the callback function used by the native DLL
        // We just need this to call the object's relay function, which handles the conversion and public event notification
        private static void BSCRStateChangedCallback(int newState)
        {
            // The cast does not validate the value. An unknown native state is still relayed to
            // subscribers but matches no case in the switch.
            BSCR.last_this.BSCRStateChangedRelay(BSCR.last_this, new BSCRStateChangedEventArgs((State)newState));
        }
        //Sender for  state changed messages
        private void RaiseBSCRStateChanged(State state)
        {
            RaiseEvent(this.BSCRStateChanged, new BSCRStateChangedEventArgs(state));
        }

        /// <summary>
        /// Fingerprint state change event handler, relays events from fingerprint class to parent.
        /// </summary>
        private void FingerPrintStateChangedRelay(object sender, FingerPrintStateChangedEventArgs e)
        {
            RaiseEvent(this.FingerPrintStateChanged, new FingerPrintStateChangedEventArgs(e.State));
        }

        #endregion

        #region Helpers to invoke eventhandlers from a UI on the client

        private void RaiseEvent(EventHandler method, EventArgs e)
        {

            if (method != null)
            {
                // The plain EventHandler is wrapped so both event kinds share a single marshalling
                // path.
                RaiseEvent<EventArgs>(new EventHandler<EventArgs>(method), e);
            }
        }
        private void RaiseEvent<TEventArgs>(EventHandler<TEventArgs> method, TEventArgs e) where TEventArgs : System.EventArgs
        {
            // Is there a callback function?
            if (method != null)
            {
                // Check to see if the client provided a form handle so we can do safe event invocation on the parent form.
                if ((CallerForm != null)
                    && (CallerForm.InvokeRequired == true))
                {
                    // BeginInvoke is asynchronous: this returns before handlers run on the UI
                    // thread. Without a form, or when already on the UI thread, handlers run
                    // synchronously on the calling thread.
                    this.CallerForm.BeginInvoke(method, this, e);
                }
                else
                {
                    method(this, e);
                }
            }
        }

        #endregion

        #region Public methods

        public Status Open(bool fVersion)
        {
            try
            {
                // The fingerprint library is closed and terminated before the native open, with a
                // 100 ms pause in between.
                FingerPrint.STClose();
                FingerPrint.STTerminate();

                // Short pause before reopening BSCR
                System.Threading.Thread.Sleep(100);

                // Open the BSCR for access
                this.RaiseStatusUpdated("Using Native DLL!");
                // DownloadConfigFile and TimeoutSecs are read back from the native library at this
                // moment, so they should be set before calling Open.
                return (Status)BSCRDLL.BSCR_Open(fVersion, DownloadConfigFile, this.TimeoutSecs);
            }
            catch (Exception e)
            {
                this.RaiseStatusUpdated("Exception in Open: ", e.Message);
                // Each public wrapper converts managed exceptions into E_INTERNAL_ERROR plus a
                // StatusUpdated message, and never rethrows.
                return Status.E_INTERNAL_ERROR;
            }
        }

        public Status Close()
        {
            try
            {
                return (Status)BSCRDLL.BSCR_Close();
            }
            catch (Exception e)
            {
                this.RaiseStatusUpdated("Exception in Close: ", e.Message);
                return Status.E_INTERNAL_ERROR;
            }
        }

        public Status Enable(Peripheral peripheral)
        {
            try
            {
                return (Status)BSCRDLL.BSCR_Enable((BSCRDLL.BSCR_PERIPHERAL)peripheral);
            }
            catch (Exception e)
            {
                this.RaiseStatusUpdated("Exception in Enable: ", e.Message);
                return Status.E_INTERNAL_ERROR;
            }
        }


        public Status Disable()
        {
            try
            {
                return (Status)BSCRDLL.BSCR_Disable();
            }
            catch (Exception e)
            {
                this.RaiseStatusUpdated("Exception in Disable: ", e.Message);
                return Status.E_INTERNAL_ERROR;
            }
        }

        public State GetBSCRState()
        {
            return (State)BSCRDLL.BSCR_GetState();
        }

        public FingerPrintState GetFingerprintState()
        {
            return this.fp.CurrentFingerprintState;
        }

        public Status GetDownloadInfo(out string filename, out int cReceived, out int cSize)
        {
            try
            {
                char[] name = new char[BSCRDLL.BSCR_MAX_FILENAME_LEN];
                int received = 0;
                int size = 0;

                Status stat = (Status)BSCRDLL.BSCR_GetDownloadInfo(name, ref received, ref size);
                // new string(char[]) keeps the whole buffer, so filename is always
                // BSCR_MAX_FILENAME_LEN characters long, trailing zero characters included.
                filename = new string(name);
                cReceived = received;
                cSize = size;

                return stat;
            }
            catch (Exception e)
            {
                this.RaiseStatusUpdated("Exception in GetDownloadInfo: ", e.Message);
                filename = "";
                cReceived = 0;
                cSize = 0;
                // On failure the out parameters are set to empty values, because C# requires every
                // out parameter to be assigned.
                return Status.E_INTERNAL_ERROR;
            }
        }
        public Status SetAutoRecover(bool fResume, bool fDecradle)
        {
            try
            {
                return (Status)BSCRDLL.BSCR_SetAutoRecover(fResume, fDecradle);
            }
            catch (Exception e)
            {
                this.RaiseStatusUpdated("Exception in SetAutoRecover: ", e.Message);
                return Status.E_INTERNAL_ERROR;
            }
        }

        public Status GetVersionInfo(ref int major, ref int minor, ref string firmwareDate, ref string versionText)
        {
            try
            {
                char[] fDate = new char[BSCRDLL.BSCR_MAX_FIRMWARE_DATE_LEN];
                Status stat = (Status)BSCRDLL.BSCR_GetVersionInfo(ref major, ref minor, fDate);
                // Like filename above, this string always has the full buffer length.
                firmwareDate = new string(fDate);
                // Built from the returned numbers, e.g. major 2 and minor 5 give "2.5". On an
                // exception, all ref arguments keep the values they held when the exception
                // occurred.
                versionText = major + "." + minor;
                return stat;
            }
            catch (Exception e)
            {
                this.RaiseStatusUpdated("Exception in GetVersionInfo: ", e.Message);
                return Status.E_INTERNAL_ERROR;
            }
        }
        public Status DownloadFile()
        {
            try
            {
                return (Status)BSCRDLL.BSCR_DownloadFile();
            }
            catch (Exception e)
            {
                this.RaiseStatusUpdated("Exception in DownloadFile: ", e.Message);
                return Status.E_INTERNAL_ERROR;
            }
        }

        public byte[] GrabFingerprintByteArray()
        {
            // Grabbing is allowed only in the Ready state. Any other state yields null plus a
            // StatusUpdated message.
            if (this.fp != null && this.fp.CurrentFingerprintState == FingerPrintState.Ready)
            {
                return this.fp.GrabFingerprintByteArray();
            }
            else
            {
                StatusUpdatedRelay(this, new BSCRStatusUpdatedEventArgs("Unable to grab fingerprint, fingerprint reader not ready."));
                return null;
            }
        }
        public Bitmap GrabFingerprintBitmap()
        {
            if (this.fp != null && this.fp.CurrentFingerprintState == FingerPrintState.Ready)
            {
                return this.fp.GrabFingerprintBitmap();
            }
            else
            {
                StatusUpdatedRelay(this, new BSCRStatusUpdatedEventArgs("Unable to grab fingerprint, fingerprint reader not ready."));
                return null;
            }
        }
        #endregion
    }
}
