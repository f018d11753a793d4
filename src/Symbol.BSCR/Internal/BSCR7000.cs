/*
 * Groups the constants of a byte-level message protocol, covering UART speed, length limits,
 * status bits, message identifiers and per-message result codes. They are held as const fields in
 * nested classes so callers read them as qualified names, and none of these classes carry state or
 * methods.
 */
namespace Symbol.BSCR.Internal
{
	internal class BSCR7000
	{
		// UART Settings
		internal const int DefaultBaudRate = 115200;

		// Protocol Details Shared with UPEK 
		internal const int VersionStringLength = 12;
		internal const int FileDataTransferMax = 26;

		internal class Status
		{
			/// <summary>
			/// Masking a status byte with 3 keeps its low two bits, whose four values match the
			/// State constants. For example, 0x82 &amp; 3 gives 2 (Operational), while the 128 bit
			/// also set in 0x82 signals FileError.
			/// </summary>
			internal const byte StateMask = 3;
			/// <summary>
			/// These four bits, between the two-bit state field and FileError, carry no meaning
			/// here.
			/// </summary>
			internal const byte Unused04 = 4;
			internal const byte Unused08 = 8;
			internal const byte Unused10 = 16;
			internal const byte Unused20 = 32;
			internal const byte Unused40 = 64;
			internal const byte FileError = 128;

			internal class State
			{
				internal const byte PowerOn = 0;
				internal const byte DisconnectDelay = 1;
				internal const byte Operational = 2;
				internal const byte ReconnectDelay = 3;
			}
		}

		internal class MDPPorts
		{
			internal const byte BSCR7000 = 0;
		}

		internal class MessageIDs
		{
			internal class BSCR7000
			{
				/// <summary>
				/// Each ID fits in one byte, and the numbering runs from 0 to 11 with no gaps.
				/// </summary>
				internal const byte NULL = 0;
				internal const byte VersionRequest = 1;
				internal const byte VersionResponse = 2;
				internal const byte Event = 3;
				internal const byte FileUploadInit = 4;
				internal const byte FileUploadResponse = 5;
				internal const byte FileDownloadRequest = 6;
				internal const byte FileDownloadResponse = 7;
				internal const byte FileDataTransfer = 8;
				internal const byte FileDataResponse = 9;
				internal const byte SetConfigData = 10;
				internal const byte ActivatePeripheral = 11;
			}
		}

		internal class MessageValues
		{
			// Protocol Details Specific to BSCR7000
			internal class BSCR7000
			{
				// File upload response:
				internal class FileUploadResponse
				{
					internal class Status
					{
						internal const byte OK = 0;
						internal const byte Size = 1;
					}
				}

				// File download response:
				internal class FileDownloadResponse
				{
					internal class Status
					{
						internal const byte OK = 0;
						internal const byte NoFile = 1;
					}
				}

				// File download/upload data response:
				internal class FileDataResponse
				{
					internal class Status
					{
						internal const byte Next = 0;
						internal const byte Sequence = 1;
						internal const byte ReadWrite = 2;
						internal const byte Checksum = 3;
					}
				}

				// Activate peripheral
				internal class ActivatePeripheral
				{
					internal const byte None = 0;
					internal const byte UPEK = 1;
					internal const byte SCR = 2;
					internal const byte UPEKNoCypress = 3;
					internal const byte SCRNoCypress = 4;
					internal const byte BothNoCypress = 5;
				}
			}
		}
	}
}
