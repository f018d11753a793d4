namespace Symbol.BSCR
{
	using System;
	using System.Runtime.InteropServices;
	using System.Text;

	/// <summary>
	/// Event data for a state change; State is set only by the constructor.
	/// </summary>
	public class BSCRStateChangedEventArgs : EventArgs
	{
		private BSCR.State _state;

		public BSCR.State State
		{
			get { return _state; }
			private set { _state = value; }
		}

		public BSCRStateChangedEventArgs(BSCR.State state)
		{
			this.State = state;
		}
	}

	/// <summary>
	/// Event data for a status message; Message is set only by the constructor.
	/// </summary>
	public class BSCRStatusUpdatedEventArgs : EventArgs
	{
		private string _message;

		public string Message
		{
			get { return _message; }
			private set { _message = value; }
		}

		public BSCRStatusUpdatedEventArgs(string message)
		{
			this.Message = message;
		}
	}

	/// <summary>
	/// Event data for a fingerprint state change; State is set only by the constructor.
	/// </summary>
	public class FingerPrintStateChangedEventArgs : EventArgs
	{
		private BSCR.FingerPrintState _state;

		public BSCR.FingerPrintState State
		{
			get { return _state; }
			private set { _state = value; }
		}

		public FingerPrintStateChangedEventArgs(BSCR.FingerPrintState state)
		{
			this.State = state;
		}
	}

	// This class contains constants and structures defining 
	// the input and output of TouchChip(tm) Dynamic Link Library
	// (TCI.dll). 
	// 
	// Software developers should use this header file
	// "exactly" as is, without modifying values and types.
	public class FingerPrint
	{
		#region Constants
		// finger print constants
		public const int MAX_BAD_PIX = 50;
		/// <summary>
		/// Used as SizeConst in ReaderListStruct, so it sets how many entries are marshalled and
		/// must match the native array length.
		/// </summary>
		public const int MAX_NUM_READERS = 5;
		/// <summary>
		/// Used as SizeConst for every string field of ReaderListEntry; changing it shifts the
		/// layout of each entry.
		/// </summary>
		public const int MAX_DEVICE_STR_LEN = 50;
		// UPEK SENSOR HAS NO ALGO
		// ALGO STRING
		private const string PRITATRO_ALGOID = "YOUR_ALGO_ID_HEX";

		// session config versions
		public const int SESSION_CFG_V1 = 1;
		#endregion Constants

		#region Imports
		// list the connected readers
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STListReaders(ref ReaderListStruct p_RLS);

		// select a particular reader; the readers are numbered from 0 to n
		// based on the above readerlist function output
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STSelectReader(int readernum);

		// initialize the scanner for first use
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STInitialize(IntPtr FingerPresent, IntPtr FingerLeft);

		// open communication with the touchchip reader
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STOpen(ref SensorDescr SensorInfo);

		// close session
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STClose();

		// terminate connection and free memory
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STTerminate();

		// set imaging operation window
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STSetWindow(
			int X0,
			int Y0,
			int X,
			int Y,
			int DeltaX,
			int DeltaY);

		// imaging
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STGrab(byte[] ImgBuf, uint BufSize);

		/// <summary>
		/// As with STGrab, only the pointer and BufSize reach native code, so BufSize must not
		/// exceed ImgBuf.Length.
		/// </summary>
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STGrabBestSett(byte[] ImgBuf, uint BufSize);

		/// <summary>
		/// Same buffer rule as STGrab; SelSet chooses the sensor setting used for this grab.
		/// </summary>
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STGrabSelSett(byte[] ImgBuf, uint BufSize, int SelSet);

		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STGrabMosaic(byte[] ImgBuf, uint BufSize);

		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STImageQuality(byte[] ImgBuf, uint BufSize);

		// no finger detect options
		// finger present detection 
		// with No Finger Detect (NFD)
		// this version does no post processing
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STGrabNFD(byte[] ImgBuf, uint BufSize);

		// this version does best setting, no post processing
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STGrabBestSettNFD(byte[] ImgBuf, uint BufSize);

		// image resizing as necessitated by latent matching
		// caller must provide destination buffer large enough to hold the image
		// resized image may not have good quality -- for display purpose only
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STImage508DPITo500DPI(
// ReSharper disable once InconsistentNaming
			byte[]		inBuffer,
// ReSharper disable once InconsistentNaming
			int			inWidth,
// ReSharper disable once InconsistentNaming
			int			inHeight,
			[Out] [MarshalAs(UnmanagedType.LPArray)] byte[]	outBuffer,
			[In] [Out]			ref int			outWidth,
			[In] [Out]			ref int			outHeight);

		// sensor settings initialization
		// must be called before calling STGrab
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STInitSensorPar(int SelSet);

		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STGetBestSett();

		// latent/image quality
		// this function check latent image existance,
		// if there has latent image,
		// it will be erased after STCheckLatent function completed
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STCheckLatent(byte[] ImgBuf, uint BufSize);

		// STCheckLatentEx()
		// check latent image existance.
		// latent image options
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STCheckLatentEx(
			byte[] ImgBuf,
			uint BufSize,
			LATENT_MODE_SELECT mode);

		// verification & identification
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STAuthentify(
			[In][MarshalAs(UnmanagedType.LPArray)] byte[]	AlgoId,
			[MarshalAs(UnmanagedType.LPStr)] string PassPhrase);

		// get the revision id
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STGetTCIRevision(
			[Out] [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeConst = 16)] char[] i_pTCIRev,
			StringBuilder i_szDesc,
			int DescBufSize);

		// reset sensor
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STResetDevice();

		// get current setting index
		// control chip as much -- should only be used for troubleshooting
		// information purpose
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STGetCurrentSetting();

		// query internal DSP
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STQueryDevice(ref TOUCHCHIP_LEVEL TCLevel);

		// total number of settings for the device
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STGetTotalSettings();

		// STGetEntropy()
		// retrieve entropy for encryption
		// report size needed if buffer too small
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STGetEntropy(
			[In] [Out] [MarshalAs(UnmanagedType.LPArray)] byte[] apEntropy,
			[In] [Out] [MarshalAs(UnmanagedType.U4)] ref int apnSize);

		// STGetChipState()
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STGetChipState();

		// STSetChipState()
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STSetChipState(CHIPSTATUS state);

		// STGetSessionCfg()
		[DllImport("tci.dll")]
		private static extern FingerPrintReturnCode STGetSessionCfg(
			int SensorVersion, 
			ref SessionCfgStruct_V1 pSessionCfg,            
			uint SessionCfgSize);

		// STSetSessionCfg()
		[DllImport("tci.dll")]
		private static extern FingerPrintReturnCode STSetSessionCfg(
			int SensorVersion,
			ref SessionCfgStruct_V1 pSessionCfg,             
			uint SessionCfgSize);

		// STReadAppReg()
		[DllImport("tci.dll")]
		private static extern FingerPrintReturnCode STReadAppReg(
			[In] [Out] [MarshalAs(UnmanagedType.U4)] ref int Data);

		// STWriteAppReg()
		[DllImport("tci.dll")]
		// ReSharper disable once UnusedMember.Local
		private static extern FingerPrintReturnCode STWriteAppReg(
			[In] [MarshalAs(UnmanagedType.U4)] int Data);

		// NVM, sensor test and map functions
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STNVMRead(
			int NVMAddr,
			int NumBytes,
			byte[] Buffer);

		/// <summary>
		/// Buffer must hold at least NumBytes bytes, since only the pointer and the count reach
		/// native code.
		/// </summary>
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STNVMWrite(
			int NVMAddr,
			int NumBytes,
			byte[] Buffer);

		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STNVMSize(ref int NumBytes);

		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STSensorTest(ref RepairDataStruct repair_data);

		// read/write platform reserved field
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STReadOEMField(
			byte[] buffer,
			OEM_FIELD_SELECT flags);

		/// <summary>
		/// flags selects which field is written; the two values are distinct bits.
		/// </summary>
		[DllImport("tci.dll")]
		public static extern FingerPrintReturnCode STWriteOEMField(
			byte[] buffer,
			OEM_FIELD_SELECT flags);
		#endregion Imports

		#region Structures & Enumerations

		#region Structures

		//
		// reader structure type
		//
		public struct ReaderListEntry
		{
			/// <summary>
			/// BUSID leads each entry, so the three strings start 4 bytes in: 4 + 3 × 50 = 154
			/// bytes of fields.
			/// </summary>
			public int BUSID;
			/// <summary>
			/// ByValArray with U1 stores each char as one byte in place, so this field is exactly
			/// 50 bytes; if the array is set before the call, it must have exactly 50 elements or
			/// marshalling throws.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = MAX_DEVICE_STR_LEN)]
			public char[] ManufactureString;
			[MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = MAX_DEVICE_STR_LEN)]
			public char[] DeviceString;
			[MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = MAX_DEVICE_STR_LEN)]
			public char[] FriendlyNameString;
		}

		//
		// reader list type
		//
		public struct ReaderListStruct
		{
			/// <summary>
			/// The array always marshals MAX_NUM_READERS (5) entries, whatever this count says.
			/// </summary>
			public int totalReadersFound;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_NUM_READERS)]
			public ReaderListEntry[] reader_entry;
		}

		//
		// define all possible dimensions of the fingerprint image
		//
		public struct MAX_WINDOW_SIZE
		{
			// TCS1A   TCS2A   TCS1C   TCS2C
			public enum XMAX
			{
				/// <summary>
				/// TCS1A and TCS1C share 256 × 360, and TCS2A and TCS2C share 208 × 288; because
				/// names share values, turning 256 back into a name may give either one.
				/// </summary>
				TCS1A = 256,
				TCS2A = 208,
				TCS1C = 256,
				TCS2C = 208
			}
			public enum YMAX
			{
				TCS1A = 360,
				TCS2A = 288,
				TCS1C = 360,
				TCS2C = 288
			}
		}

		// define all possible sensor versions
		public enum SENSOR_VERSION : byte
		{
			/// <summary>
			/// The byte base type makes the first field of SensorDescr a single byte; keep it to
			/// hold the layout.
			/// </summary>
			TCS1A = 4,
			TCS2A = 5,
			TCS1C = 6,
			TCS2C = 7
		}

		// sensor image dimensions
		public struct SensorDescr
		{
			/// <summary>
			/// Layout is byte, ushort, ushort: with ushort alignment that is 1 + 1 padding + 2 + 2
			/// = 6 bytes.
			/// </summary>
			public SENSOR_VERSION SensorVersion;
			public ushort ImageWidth;
			public ushort ImageHeight;
		}

		//
		// input parameters to STGetSessionCfg() STSetSessionCfg()
		//
		public struct SessionCfgStruct_V1
		{
			public uint FaintFinger_MinContrast;
			public uint FaintFinger_BkgDiffTolerance;
			/// <summary>
			/// A bool field marshals as a 4-byte Win32 BOOL by default, so the unmanaged struct is
			/// 6 × 4 = 24 bytes.
			/// </summary>
			public bool FaintFinger_ApplyDigitalGain;
			public uint LatentMatch_MaxXTranslation;
			public uint LatentMatch_MaxYTranslation;
			public uint LatentMatch_MaxRotation;
		}

		//
		// ST_LATENT_MODE_SELECT
		//
		public enum LATENT_MODE_SELECT
		{
			LATENT_CHECK_ONLY = 1,
			LATENT_UPDATE_ONLY = 2
		}
		#endregion Structures

		#region Enumerations

		//
		// STSetChipState() STGetChipState()
		//
		public enum CHIPSTATUS
		{
			SLEEP_MODE = 1,
			IMAGING_MODE = 2
		}

		// test level
		public enum TOUCHCHIP_LEVEL : uint
		{
			/// <summary>
			/// Declared over uint so the ref passed to STQueryDevice points at 4 bytes.
			/// </summary>
			LEVEL1 = 1,
			LEVEL2 = 2,
			LEVEL3 = 3,
			LEVEL4 = 4,
			LEVEL5 = 5
		}
		#endregion Enumerations

		#region Support Structures / Enumerations

		// the error codes are written inline in the Win32 API.
		public enum FingerPrintReturnCode
		{
			/// <summary>
			/// Success is zero and every listed failure is negative; the values come from the
			/// native library.
			/// </summary>
			STERR_OK                                       = 0,
			STERR_NOTAUTHORIZED                            = -1,
			STERR_ERROR                                    = -2,
			STERR_NODEVICE                                 = -3,   /* issued when device is not initialized */
			STERR_DEVICEINUSE                              = -4,   /* issued by STOpen when not enough resources */
			STERR_BADPARAMETER                             = -5,
			STERR_NOT_SUPPORTED                            = -6,   /* requested services not supported */
			STERR_BAD_STATE                                = -11,  /* chip in bad state */
			STERR_NO_LATENT_INFO                           = -12,  /* no latent record found */
			STERR_BUFFER_TOO_SMALL                         = -20,
			STERR_FIRMWAREREV                              = -21,  /* bad device handle */
			STERR_SENSOR_VERSION                           = -22,  /* return code for bad sensor version */
			STERR_BAD_DEVICE                               = -23,  /* bad device handle */
			STERR_NO_FINGER                                = -25,  /* user removed finger too early */
			STERR_BAD_QUALITY_FINGER                       = -26,  /* poor quality fp detected on sensor */
			STERR_FAINT_FINGER                             = -27,  /* fafinger detected on sensor */
			STERR_LATENT_FINGERPR                          = -28,  /* latent finger detected on sensor */
			STERR_SENSOR_COMMUNICATION                     = -29,  /* error communicating with sensor */
			STERR_INVALID_LICENSE                          = -38,  /* invalid license */
			STERR_SENSOR_IS_DIRTY                          = -39,  /* sensor is dirty */
			STERR_SENSOR_NOT_CALIBRATED                    = -81,  /* sensor needs to be calibrated */
			STERR_BAD_GRADIENT_DATA                        = -82,  /* bad eim gradient data */
			STERR_BEZEL_NOT_CONNECTED                      = -83,  /* bezel not connected */

			/// <summary>
			/// GetReturnCodeErrorMsg has a case for each member; add a case when adding a member.
			/// </summary>
			STERR_GENERAL_ERROR                            = -100
		}

		public struct pixel
		{
			public ushort xcor;
			public ushort ycor;
		}

		//
		// bad pixel structure
		//
		public struct BadPix
		{
			public ushort NumBadPixels;
			public pixel[] BadPixLst;
		}

		//
		// gain and offset calirb
		//
		public struct GainOffsetStruct
		{
			public double gain_ro;   // row direction gain
			public double offset_ro; // row direction offset
			public double gain_pix;  // pixel direction gain
			public double offset_pix;// pixel direction offset
		}

		// output operation of STSensorTest()
		public struct RepairDataStruct
		{
			public int[] BadRow;
			public int[] BadCol;
			public BadPix BadPixels;
			public GainOffsetStruct GainOffset;
			public int[] Gradient;
		}

		// oem field selection
		public enum OEM_FIELD_SELECT
		{
			OEM_FLAG_APPFIELD = 0x0001,
			OEM_FLAG_OEMFIELD = 0x0002
		}

		#endregion Support Structures / Enumerations



		#endregion Structures & Enumerations

		#region Public Methods

		/// <summary>
		/// Gives one line of text per code; a code with no case gives an empty string, never null.
		/// </summary>
		public static string GetReturnCodeErrorMsg(FingerPrintReturnCode returnCode)
		{
			switch (returnCode)
			{
				case FingerPrintReturnCode.STERR_OK:
					return "OK status.";
				case FingerPrintReturnCode.STERR_NOTAUTHORIZED:
					return "Sensor has not been authentified.";
				case FingerPrintReturnCode.STERR_ERROR:
					return "Standard error.";
				case FingerPrintReturnCode.STERR_NODEVICE:
					return "Sensor has not been initialized.";
				case FingerPrintReturnCode.STERR_DEVICEINUSE:
					return "Another device is currently in use.";
				case FingerPrintReturnCode.STERR_BADPARAMETER:
					return "Bad input parameter.";
				case FingerPrintReturnCode.STERR_NOT_SUPPORTED:
					return "Action is not supported.";
				case FingerPrintReturnCode.STERR_BAD_STATE:
					return "Chip in bad state.  @ref chipstates.";
				case FingerPrintReturnCode.STERR_NO_LATENT_INFO:
					return "No latent was info found.";
				case FingerPrintReturnCode.STERR_BUFFER_TOO_SMALL:
					return "Buffer is too small.";
				case FingerPrintReturnCode.STERR_FIRMWAREREV:
					return "Non Volatile Memory format not valid (not supported by firmware).";
				case FingerPrintReturnCode.STERR_SENSOR_VERSION:
					return "Version number read from the sensor is not valid.";
				case FingerPrintReturnCode.STERR_BAD_DEVICE:
					return "No device has been defined/open.";
				case FingerPrintReturnCode.STERR_NO_FINGER:
					return "No finger detected on sensor.";
				case FingerPrintReturnCode.STERR_BAD_QUALITY_FINGER:
					return "Bad quality finger detected on sensor.";
				case FingerPrintReturnCode.STERR_FAINT_FINGER:
					return "Fafinger detected on sensor.";
				case FingerPrintReturnCode.STERR_LATENT_FINGERPR:
					return "Latent finger detected on sensor.";
				case FingerPrintReturnCode.STERR_SENSOR_COMMUNICATION:
					return "Error communicating with sensor.";
				case FingerPrintReturnCode.STERR_INVALID_LICENSE:
					return "Invalid license.";
				case FingerPrintReturnCode.STERR_SENSOR_IS_DIRTY:
					return "Sensor is dirty.";
				case FingerPrintReturnCode.STERR_SENSOR_NOT_CALIBRATED:
					return "Sensor needs to be calibrated.";
				case FingerPrintReturnCode.STERR_BAD_GRADIENT_DATA:
					return "Bad EIM gradient data detected (either missing or corrupt).";
				case FingerPrintReturnCode.STERR_BEZEL_NOT_CONNECTED:
					return "Bezel not connected.";
				case FingerPrintReturnCode.STERR_GENERAL_ERROR:
					return "General error";
				// Reached by any int cast to the enum that matches no member, e.g. -7.
				default:
					return "";
			}
		}

		// verification & identification
		// This method should be used instead
		// of the imported STAuthentify
		public static FingerPrintReturnCode STAuthentify()
		{
			// The passphrase is sixteen '0' characters, marshalled as an ANSI string with a
			// terminating null.
			var str = new string('0', 16);
			// The algorithm ID goes as its ASCII bytes with no terminating null, so the array
			// length equals the string length.
			return STAuthentify(GetBytes(PRITATRO_ALGOID), str);
		}

		// STGetSessionCfg()
		// deprecated in TDK 4.2.0
		// to support multiple session config structures 
		// to retrieve session config
		// STERR_BUFFER_TOO_SMALL if buffer too small
		public static FingerPrintReturnCode STGetSessionCfg(ref SessionCfgStruct_V1 pSessionCfg, uint SessionCfgSize)
		{
			// Binds to the private three-argument import and passes SESSION_CFG_V1 (1) first;
			// SessionCfgSize should be the unmanaged size,
			// Marshal.SizeOf(typeof(SessionCfgStruct_V1)), which is 24 bytes.
			return STGetSessionCfg(SESSION_CFG_V1, ref pSessionCfg, SessionCfgSize);
		}

		// STSetSessionCfg()
		// deprecated in TDK 4.2.0
		// to support multiple session config structures
		// to set session config
		// generates error code STERR_BADPARAMETER if bad value
		public static FingerPrintReturnCode STSetSessionCfg(ref SessionCfgStruct_V1 pSessionCfg, uint SessionCfgSize)
		{
			// Binds to the private import the same way as STGetSessionCfg, and the same size rule
			// applies.
			return STSetSessionCfg(SESSION_CFG_V1, ref pSessionCfg, SessionCfgSize);
		}

		#endregion

		#region Private Methods

		// converts a string to its ASCII bytes
		// no error checking is performed
		private static byte[] GetBytes(string str)
		{
			// ASCIIEncoding turns any character above 0x7F into '?', so the result always has one
			// byte per input char; a null str throws ArgumentNullException.
			var encoder = new System.Text.ASCIIEncoding();
			var encodedBytes = encoder.GetBytes(str);
			return encodedBytes;
		}

		#endregion Private Methods
	}

	/// <summary>
	/// Internal P/Invoke declarations for BSCR.DLL.
	/// </summary>
	internal class BSCRDLL
	{
		internal const Int32 BSCR_MAX_FIRMWARE_DATE_LEN = 16;
		internal const Int32 BSCR_MAX_FILENAME_LEN = 64;

		internal enum BSCR_PERIPHERAL
		{
			BSCR_PERIPHERAL_FP_READER = 1,
			BSCR_PERIPHERAL_SC_READER = 2,
			BSCR_PERIPHERAL_BOTH_READER = 3,
			BSCR_PERIPHERAL_FP_READER_CYPRESS = 4,		// do not activate "other" peripheral, should most likely not be used with DL2DB tool, i.e. use BSCR_Open( TRUE )
			BSCR_PERIPHERAL_SC_READER_CYPRESS = 5,		// do not activate "other" peripheral
			/// <summary>
			/// Implicitly 6; this is an upper bound, not a peripheral to pass to BSCR_Enable.
			/// </summary>
			BSCR_PERIPHERAL_MAX
		}

		internal enum BSCR_STATUS
		{
			BSCR_STATUS_S_SUCCESS = 0,
			BSCR_STATUS_E_NOT_READY = 1,
			BSCR_STATUS_E_INTERNAL_ERROR = 2,
			BSCR_STATUS_E_FAILED = 3
		}

		/// <summary>
		/// Values are implicit from 0 upward (CLOSED = 1 … SC__CYPRESS_ENABLED = 17, MAX = 18);
		/// inserting or reordering members shifts the numbers that BSCR_GetState and the state
		/// callback map to.
		/// </summary>
		internal enum BSCR_STATE
		{
			BSCR_STATE_INVALID = 0,
			BSCR_STATE_CLOSED,
			BSCR_STATE_OPENING,
			BSCR_STATE_POWERED_ON,
			BSCR_STATE_OPEN,
			BSCR_STATE_SUSPENDED,
			BSCR_STATE_VERSION_IN_PROGRESS,
			BSCR_STATE_DOWNLOAD_IN_PROGRESS,
			BSCR_STATE_FP_OPENING,
			BSCR_STATE_FP_ENABLED,
			BSCR_STATE_SC_OPENING,
			BSCR_STATE_SC_ENABLED,
			BSCR_STATE_BOTH_OPENING,
			BSCR_STATE_BOTH_ENABLED,
			BSCR_STATE_FP_CYPRESS_OPENING,
			BSCR_STATE_FP_CYPRESS_ENABLED,
			BSCR_STATE_SC__CYPRESS_OPENING,
			BSCR_STATE_SC__CYPRESS_ENABLED,
			BSCR_STATE_MAX
		}

		/// <summary>
		/// Each bool marshals as a 4-byte Win32 BOOL; dwTimeoutSecs is in seconds.
		/// </summary>
		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_Open(
			bool fVersion,
			bool fDownload,
			int dwTimeoutSecs);

		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_Close();

		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_Enable(
			BSCR_PERIPHERAL peripheral);

		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_Disable();

		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATE BSCR_GetState();

		/// <summary>
		/// Native code keeps a function pointer to the delegate, so the caller must hold a
		/// reference to it until the matching Remove call, or the GC may collect it while it is
		/// still registered.
		/// </summary>
		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_AddStateChangeHandler(
			MulticastDelegate pFunc);

		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_RemoveStateChangeHandler(
			MulticastDelegate pFunc);

		/// <summary>
		/// Same delegate lifetime rule as the state-change handler.
		/// </summary>
		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_AddStatusMessageHandler(
			MulticastDelegate pFunc);

		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_RemoveStatusMessageHandler(
			MulticastDelegate pFunc);

		internal delegate void BSCR_STATE_CHANGE_FUNC(BSCR_STATE state);
		internal delegate void BSCR_STATUS_MSG_FUNC(IntPtr pMsg);

		/// <summary>
		/// Only the pointer reaches native code, so the caller sizes pFirmwareDate at one byte per
		/// char; BSCR_MAX_FIRMWARE_DATE_LEN (16) is the length this class defines for it.
		/// </summary>
		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_GetVersionInfo(
			ref Int32 pMajor,
			ref Int32 pMinor,
			[Out] [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1)] char[] pFirmwareDate);

		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_DownloadFile();

		/// <summary>
		/// Same sizing rule for pFilename, with BSCR_MAX_FILENAME_LEN (64).
		/// </summary>
		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_GetDownloadInfo(
			[Out] [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1)] char[] pFilename,
			ref Int32 pReceived,
			ref Int32 pSize);

		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_SetAutoRecover(
			bool fResume,
			bool fDecradle);

		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_GetAutoRecover(
			ref bool fResume,
			ref bool fDecradle);

		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_SetTimeout(
			Int32 dwTimeoutSecs);

		/// <summary>
		/// Returns the timeout itself rather than a BSCR_STATUS.
		/// </summary>
		[DllImport("BSCR.DLL")]
		internal static extern Int32 BSCR_GetTimeout();

		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_SetDownloadReq(
			bool fReq);

		/// <summary>
		/// The bool result is marshalled from a 4-byte Win32 BOOL.
		/// </summary>
		[DllImport("BSCR.DLL")]
		internal static extern bool BSCR_GetDownloadReq();

		[DllImport("BSCR.DLL")]
		internal static extern BSCR_STATUS BSCR_SetVersionReq(
			bool fReq);

		[DllImport("BSCR.DLL")]
		internal static extern bool BSCR_GetVersionReq();
	}
}
