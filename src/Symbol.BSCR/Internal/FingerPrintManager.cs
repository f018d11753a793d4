/*
 * Drives a fingerprint sensor through a fixed life cycle using native calls on FingerPrint:
 * initialize, authenticate, open, then set the capture window. One state value tracks progress and
 * is reported through the StateChanged event, while StatusUpdated carries text messages.
 * OpenFingerprintReader runs the earlier steps itself when they have not run yet, and each step
 * returns early once the state has passed it. Once the state is Ready, GrabFingerprintByteArray
 * pulls an 8-bit image sized from the SensorInfo captured at open. GrabFingerprintBitmap then
 * wraps that buffer in a grayscale top-down DIB section and turns it into a managed Bitmap, and
 * CloseFingerprintReader ends the native session and returns the state to Closed.
 */
using System.Runtime.InteropServices;
using System;
using System.Drawing;
using FingerPrintState = Symbol.BSCR.BSCR.FingerPrintState;

namespace Symbol.BSCR.Internal
{
    internal class FingerPrintManager
    {
        public const int BI_RGB = 0;
        /// <summary>
        /// Used both as the constructor's starting timeout and as the value stored when zero is
        /// assigned to InitializeTimeoutMilliseconds.
        /// </summary>
        private const int DefaultInitializationTimeout = 3000;
        /// <summary>
        /// These are the origin and step passed to STSetWindow. The X step also divides the grab
        /// buffer size, so changing it changes how many bytes GrabFingerprintByteArray allocates.
        /// </summary>
        private const int defaultXOrigin = 0;
        private const int defaultYOrigin = 0;
        private const int defaultDeltaX = 1;
        private const int defaultDeltaY = 1;

        /// <summary>
        /// After construction this is written only through the CurrentFingerprintState setter, so
        /// each change raises StateChanged. The constructor writes the field directly and so raises
        /// nothing.
        /// </summary>
        private FingerPrintState _currentFingerprintState;
        private int _initializeTimeoutMilliseconds;
        private FingerPrint.SensorDescr _sensorInfo;

        public event EventHandler<FingerPrintStateChangedEventArgs> StateChanged;
        public event EventHandler<BSCRStatusUpdatedEventArgs> StatusUpdated;

        /// <summary>
        /// Fires on every assignment to CurrentFingerprintState, even when the new value equals the
        /// old one.
        /// </summary>
        private void RaiseStateChanged()
        {
            if (StateChanged != null)
            {
                StateChanged(this, new FingerPrintStateChangedEventArgs(CurrentFingerprintState));
            }
        }
        /// <summary>
        /// Joins the message parts with no separator, so callers supply their own spacing and line
        /// breaks.
        /// </summary>
        private void RaiseStatusUpdated(params string[] message)
        {
            if (StatusUpdated != null)
            {
                StatusUpdated(this, new BSCRStatusUpdatedEventArgs(string.Concat(message)));
            }
        }

        [DllImport("coredll.dll", EntryPoint = "CreateDIBSection")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, [In] ref BITMAPINFO pbmi, uint iUsage, out IntPtr ppvBits, IntPtr hSection, uint dwOffset);

        [DllImport("coredll.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);

        public const int DIB_RGB_COLORS = 0;

        /// <summary>
        /// Lays out the Windows BITMAPINFOHEADER fields followed by a 256-entry color table
        /// marshalled inline, which is what an 8-bit palettized DIB section needs.
        /// </summary>
        public struct BITMAPINFO
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public Int16 biPlanes;
            public Int16 biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public Int32 biXPelsPerMeter;
            public Int32 biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public uint[] cols;
        }

        public FingerPrintState CurrentFingerprintState
        {
            get { return _currentFingerprintState; }
            private set
            {
                _currentFingerprintState = value;
                RaiseStateChanged();
            }
        }

        public int InitializeTimeoutMilliseconds
        {
            get { return _initializeTimeoutMilliseconds; }
            set
            {
                // Zero means use the default, so assigning 0 stores 3000. Negative values are kept
                // as they are, and then the init loop makes only one attempt.
                if (value == 0) { value = DefaultInitializationTimeout; }
                _initializeTimeoutMilliseconds = value;
            }
        }

        /// <summary>
        /// Assigned from the descriptor that STOpen fills. Setting it also picks the maximum window
        /// size for the reported sensor version.
        /// </summary>
        public FingerPrint.SensorDescr SensorInfo
        {
            get { return _sensorInfo; }
            private set
            {
                _sensorInfo = value;
                // Versions not listed here leave ReaderXmax and ReaderYmax at their previous
                // values, which are zero on a fresh instance.
                switch (_sensorInfo.SensorVersion)
                {

                    case FingerPrint.SENSOR_VERSION.TCS1A:
                        ReaderXmax = Convert.ToInt32(FingerPrint.MAX_WINDOW_SIZE.XMAX.TCS1A);
                        ReaderYmax = Convert.ToInt32(FingerPrint.MAX_WINDOW_SIZE.YMAX.TCS1A);
                        break;
                    case FingerPrint.SENSOR_VERSION.TCS2A:
                        ReaderXmax = Convert.ToInt32(FingerPrint.MAX_WINDOW_SIZE.XMAX.TCS2A);
                        ReaderYmax = Convert.ToInt32(FingerPrint.MAX_WINDOW_SIZE.YMAX.TCS2A);
                        break;
                    case FingerPrint.SENSOR_VERSION.TCS1C:
                        ReaderXmax = Convert.ToInt32(FingerPrint.MAX_WINDOW_SIZE.XMAX.TCS1C);
                        ReaderYmax = Convert.ToInt32(FingerPrint.MAX_WINDOW_SIZE.YMAX.TCS1C);
                        break;
                    case FingerPrint.SENSOR_VERSION.TCS2C:
                        ReaderXmax = Convert.ToInt32(FingerPrint.MAX_WINDOW_SIZE.XMAX.TCS2C);
                        ReaderYmax = Convert.ToInt32(FingerPrint.MAX_WINDOW_SIZE.YMAX.TCS2C);
                        break;
                }
            }
        }

        int ReaderXmax;
        int ReaderYmax;

        public FingerPrintManager()
        {
            _currentFingerprintState = FingerPrintState.Closed;
            InitializeTimeoutMilliseconds = FingerPrintManager.DefaultInitializationTimeout;
        }

        public void InitializeFingerprintReader()
        {
            // Returns at once when the state is Initialized or any later value in the enum's
            // order, so repeated calls do no native work.
            if (CurrentFingerprintState >= FingerPrintState.Initialized) { return; }
            RaiseStatusUpdated("Initializing fingerprint reader with a timeout of ", InitializeTimeoutMilliseconds.ToString(), " milliseconds.");

            CurrentFingerprintState = FingerPrintState.Initializing;

            DateTime startInitializationTime = DateTime.Now;
            DateTime endInitializationTime;

            FingerPrint.FingerPrintReturnCode retCode;
            // Retries STInitialize until it succeeds or the timeout passes. The body always runs
            // at least once, and each pass sleeps 200 ms, so the default 3000 ms allows roughly 15
            // attempts.
            do
            {
                System.Threading.Thread.Sleep(100);
                retCode = FingerPrint.STInitialize(System.IntPtr.Zero, System.IntPtr.Zero);
                System.Threading.Thread.Sleep(100);
                endInitializationTime = DateTime.Now;
            }
            while (retCode != FingerPrint.FingerPrintReturnCode.STERR_OK && endInitializationTime < startInitializationTime.AddMilliseconds(InitializeTimeoutMilliseconds));

            if (retCode != FingerPrint.FingerPrintReturnCode.STERR_OK)
            {
                // The integer division truncates, so a 2500 ms timeout is reported as 2 seconds.
                throw new FingerPrintManagerException("Fingerprint reader was not initialized after " + InitializeTimeoutMilliseconds / 1000 + " seconds.", retCode);
            }
            RaiseStatusUpdated("Fingerprint initialized after ", DateTime.Now.Subtract(startInitializationTime).TotalSeconds.ToString(), " seconds.");

            CurrentFingerprintState = FingerPrintState.Initialized;
        }

        public void AuthenticateFingerprintReader()
        {
            if (CurrentFingerprintState >= FingerPrintState.Authenticated) { return; }

            FingerPrint.FingerPrintReturnCode retCode;

            RaiseStatusUpdated("Authenticating fingerprint reader.");
            // InitializeFingerprintReader returns early by itself when the state is already at or
            // past Initialized, so this call does no work in that case.
            if (CurrentFingerprintState != FingerPrintState.Initialized)
            {
                InitializeFingerprintReader();
            }
            System.Threading.Thread.Sleep(100);
            retCode = FingerPrint.STAuthentify();
            System.Threading.Thread.Sleep(100);
            if (retCode != FingerPrint.FingerPrintReturnCode.STERR_OK)
            {
                throw new FingerPrintManagerException("Fingerprint reader could not be authenticated.", retCode);
            }

            CurrentFingerprintState = FingerPrintState.Authenticated;
        }

        public bool OpenFingerprintReader()
        {
            FingerPrint.FingerPrintReturnCode retCode;

            RaiseStatusUpdated("Beginning to open fingerprint reader.");
            // This check comes after the first status message, so that message is raised even on
            // an early return. Ready or a later state counts as success, while a request still in
            // Opening returns false instead of opening again.
            if (CurrentFingerprintState >= FingerPrintState.Ready) { return (true); }
            if (CurrentFingerprintState == FingerPrintState.Opening)
            {
                RaiseStatusUpdated("OpenFingerPrint already being requested.");
                return (false);
            }

            if (CurrentFingerprintState != FingerPrintState.Initialized)
            {
                InitializeFingerprintReader();
            }
            if (CurrentFingerprintState != FingerPrintState.Authenticated)
            {
                AuthenticateFingerprintReader();
            }

            RaiseStatusUpdated("Opening fingerprint reader.");

            CurrentFingerprintState = FingerPrintState.Opening;
            FingerPrint.SensorDescr sensorInfo = new FingerPrint.SensorDescr();
            // SensorInfo is stored before the return code is checked, so the image size and
            // version are kept and logged even when opening fails.
            retCode = FingerPrint.STOpen(ref sensorInfo);
            SensorInfo = sensorInfo;

            RaiseStatusUpdated("Sensor version: ", Convert.ToInt32(SensorInfo.SensorVersion).ToString());

            // If STOpen fails, the exception leaves the state at Opening. Later calls here then
            // return false until CloseFingerprintReader resets the state to Closed.
            if (retCode != FingerPrint.FingerPrintReturnCode.STERR_OK)
            {
                throw new FingerPrintManagerException("Fingerprint reader could not be opened.", retCode);
            }
            else
            {
                CurrentFingerprintState = FingerPrintState.Opened;
            }

            RaiseStatusUpdated(
                "Calling SetWindow() with the following parameters:\r\n"
                , "  x0: ", defaultXOrigin.ToString()
                , "\r\n  y0: ", defaultYOrigin.ToString()
                , "\r\n  X: ", SensorInfo.ImageWidth.ToString()
                , "\r\n  Y: ", SensorInfo.ImageHeight.ToString()
                , "\r\n  deltaX: ", defaultDeltaX.ToString()
                , "\r\n  deltaY: ", defaultDeltaY.ToString()
            );
            // Sets the capture window to the full sensor image from the origin with step 1, which
            // matches the buffer size that GrabFingerprintByteArray allocates.
            retCode = FingerPrint.STSetWindow(
                    defaultXOrigin
                    , defaultYOrigin
                    , SensorInfo.ImageWidth
                    , SensorInfo.ImageHeight
                    , defaultDeltaX
                    , defaultDeltaY
                );
            if (retCode != FingerPrint.FingerPrintReturnCode.STERR_OK)
            {
                throw new FingerPrintManagerException("Fingerprint reader SetWindow() failed.", retCode);
            }
            else
            {
                CurrentFingerprintState = FingerPrintState.Ready;
            }

            return true;
        }

        public void CloseFingerprintReader()
        {
            // Any state other than Closed, including a partly opened one, runs both native
            // teardown calls. Their return codes are not checked.
            if (CurrentFingerprintState == FingerPrintState.Closed) { return; }
            RaiseStatusUpdated("Closing the fingerprint reader.");

            FingerPrint.STClose();
            FingerPrint.STTerminate();

            System.Threading.Thread.Sleep(100);

            CurrentFingerprintState = FingerPrintState.Closed;
        }

        public Byte[] GrabFingerprintByteArray()
        {
            // Returns null unless the open sequence has reached Ready. A failed grab also gives
            // null.
            if (CurrentFingerprintState != FingerPrintState.Ready) { return null; }

            // With the X step at 1 this is width times height, one byte per pixel. For example, a
            // 256 x 360 image needs 92160 bytes.
            UInt32 byteArraySize = Convert.ToUInt32((SensorInfo.ImageWidth * SensorInfo.ImageHeight) / defaultDeltaX);
            Byte[] buffer = new Byte[byteArraySize];
            FingerPrint.FingerPrintReturnCode retCode = FingerPrint.STGrabBestSett(buffer, byteArraySize);
            if (retCode != FingerPrint.FingerPrintReturnCode.STERR_OK)
            {
                buffer = null;
            }
            else
            {
                // A buffer whose first and last bytes both equal 80 is treated as having no usable
                // image and is dropped.
                if (buffer[0] == 80 && buffer[buffer.Length - 1] == 80)
                {
                    buffer = null;
                }
            }
            return buffer;
        }

        public Bitmap GrabFingerprintBitmap()
        {
            Byte[] pByteArray = GrabFingerprintByteArray();
            if (pByteArray != null)
            {
                IntPtr bmpHandle = CreateFingerBitmap(SensorInfo.ImageWidth, SensorInfo.ImageHeight, pByteArray);
                // FromHbitmap makes its own copy of the bitmap, so the GDI handle from
                // CreateFingerBitmap can be deleted straight away.
                Bitmap bitmap = Bitmap.FromHbitmap(bmpHandle);
                DeleteObject(bmpHandle);
                return bitmap;
            }
            return null;
        }

        /// <summary>
        /// Packs blue into the low byte, red into bits 8 to 15 and green into bits 16 to 23. With
        /// equal arguments, such as 0x40 for each, the result is 0x404040, a gray entry.
        /// </summary>
        private static UInt32 MAKERGB(Int32 r, Int32 g, Int32 b)
        {
            return (uint)((((byte)(b) | ((ushort)((byte)(r)) << 8)) | (((UInt32)(byte)(g)) << 16)));
        }

        /// <summary>
        /// Builds an 8-bit top-down DIB section with a grayscale palette and copies the raw pixel
        /// bytes into its bit memory. The caller owns the returned handle and must release it with
        /// DeleteObject.
        /// </summary>
        private IntPtr CreateFingerBitmap(int ImageWidth, int ImageHeight, byte[] Image)
        {
            try
            {
                BITMAPINFO myBitmap;
                myBitmap = new BITMAPINFO();

                // 40 is the size in bytes of the BITMAPINFOHEADER part.
                myBitmap.biSize = 40;
                myBitmap.biWidth = ImageWidth;
                // A negative height makes the DIB top-down, so the first row in the buffer is the
                // top of the image.
                myBitmap.biHeight = -ImageHeight;
                myBitmap.biPlanes = 1;
                myBitmap.biBitCount = 8;
                myBitmap.biCompression = BI_RGB;
                myBitmap.cols = new uint[256];
                IntPtr pImageBits;
                // Palette entry i is gray level i, so each pixel byte maps directly to its
                // brightness.
                for (int i = 0; i < 256; i++)
                {
                    myBitmap.cols[i] = MAKERGB(i, i, i);
                }
                IntPtr InMemoryBitmap = CreateDIBSection(IntPtr.Zero, ref myBitmap, DIB_RGB_COLORS, out pImageBits, IntPtr.Zero, 0);
                // Copies at most width times height bytes, so a longer buffer is cut off.
                Marshal.Copy(Image, 0, pImageBits, Math.Min(Image.Length, ImageWidth * ImageHeight));
                return InMemoryBitmap;
            }
            catch (Exception exc)
            {
                // Rethrows as a plain Exception with the same message and keeps the original as
                // the inner exception.
                throw new Exception(exc.Message, exc);
            }
        }
    }

    /// <summary>
    /// Carries the native return code of the failed step alongside the message.
    /// </summary>
    class FingerPrintManagerException : Exception
    {
        private FingerPrint.FingerPrintReturnCode _returnCode;
        public FingerPrint.FingerPrintReturnCode ReturnCode
        {
            get
            {
                return _returnCode;
            }
            private set
            {
                _returnCode = value;
            }
        }
        public FingerPrintManagerException(String message, FingerPrint.FingerPrintReturnCode returnCode)
            : base(message, new Exception())
        {
            ReturnCode = returnCode;
        }
    }

}
