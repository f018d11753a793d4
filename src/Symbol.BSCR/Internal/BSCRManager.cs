/*
 * Drives a serial-attached reader unit through a state machine. Callers set reqState, and
 * optionally fVersionReq or fDownloadReq, then call IssueRequest. IssueRequest wakes a thread-pool
 * manager loop through mgrSemaphore and waits on reqSemaphore until curState equals reqState or
 * the timeout ends. Each pass of manage() powers the unit on by opening a power-control port,
 * takes the serial port name that appeared after that as the data port, and opens an MDP channel
 * on it. HandleMDPMessage routes replies to handlers that fill in version data or assemble a
 * downloaded file, then set mgrSemaphore so the loop moves on. Power notifications flag cradle or
 * suspend conditions, which force a power-off on the next pass.
 */
using System;
using System.Threading;
using System.Text;
using System.IO;
using System.IO.Ports;
using Microsoft.Win32;

namespace Symbol.BSCR.Internal
{
	internal class BSCRManager
	{
		//*******************************
		// INTERFACE SECTION
		//*******************************
		public event EventHandler<BSCRStatusUpdatedEventArgs> StatusUpdated;
		/// <summary>
		/// Raised by setState on every call, including calls that leave the state unchanged.
		/// </summary>
		public event EventHandler<BSCRStateChangedEventArgs> StateChanged;
        public event EventHandler ManagerThreadStarted;
        public event EventHandler ManagerThreadStopped;

		/// <summary>
		/// mgrSemaphore starts signalled, so the manager loop's first wait returns at once and
		/// manage runs right away. reqSemaphore starts reset until a request completes. fReset,
		/// fSysSuspend and fInCradle keep their default false.
		/// </summary>
		public BSCRManager()
		{
			reqState = BSCR.State.CLOSED;
			curState = BSCR.State.CLOSED;
			reqPeripheral = (BSCR.Peripheral)BSCR.NO_PERIPHERAL;
            curPeripheral = (BSCR.Peripheral)BSCR.NO_PERIPHERAL;
			fVersionReq = false;
			fVersionCmplt = false;
			fDownloadReq = false;
			fDownloadCmplt = false;
			AutoRecoverOnResume = false;
			AutoRecoverOnDecradle = false;
			VersionMajor = 0;
			VersionMinor = 0;
			serialNumber = 0;
			FirmwareDate = "";
			DataPortName = "";
			unitPowerManager = new PowerManagement();
			powerNotificationsOn = false;
			StateChanged = null;
			abortMgrThread = false;
			mgrThreadRunning = false;
			mgrSemaphore = new AutoResetEvent(true);
			reqSemaphore = new ManualResetEvent(false);
			reqInProgress = false;
			reqStatus = BSCR.Status.S_SUCCESS;
		}

		/// <summary>
		/// Holds the status byte (data[1]) of the latest version, event, upload-response or
		/// download-response message.
		/// </summary>
		public byte MDPStatusByte
		{
			private set
			{
				_mdpStatusByte = value;
			} 
			get
			{
				return _mdpStatusByte;
			}
		}
		
		/// <summary>
		/// Joins the two numbers with a dot; VersionMinor comes from a low nibble, so 0 to 15. For
		/// example, version byte 0x2A gives "2.10".
		/// </summary>
		public string VersionString
		{
			get
			{
				string version = this.VersionMajor.ToString();
				version += ".";
				version += this.VersionMinor.ToString();
				return version;
			}
		}
		/// <summary>
		/// Empty means no data port has been found yet. findMDPChannel searches only while it is
		/// empty, and powerOff clears it.
		/// </summary>
		public string DataPortName
		{
			private set
			{
				_dataPortName = value;
			} 
			get
			{
				return _dataPortName;
			}
		}

		/// <summary>
		/// Clears the abort flag before queueing, so a loop started after a stop runs.
		/// mgrThreadRunning becomes true only once manageThread begins on the pool thread.
		/// </summary>
		private void StartManagerThread()
		{
			RaiseStatusUpdated("Starting the manager thread.");

			abortMgrThread = false;
			ThreadPool.QueueUserWorkItem(new WaitCallback(manageThread));
		}

		/// <summary>
		/// Only raises the flag. The loop ends after its current manage pass and at most one 100 ms
		/// wait. close() calls this from inside manage on the manager thread itself.
		/// </summary>
		private void StopManagerThread()
		{
			RaiseStatusUpdated("Attempting to terminate the manager thread.");

			abortMgrThread = true;
		}

		/// <summary>
		/// Returns success at once if curState already equals reqState. Only the OPEN and the three
		/// non-Cypress enabled states start the manager loop; other targets rely on a loop that is
		/// already running. A request made while another is waiting returns E_FAILED. Otherwise the
		/// result is S_SUCCESS if manage reached the target within timeoutMsecs, or E_NOT_READY if
		/// it did not.
		/// </summary>
		public BSCR.Status IssueRequest(int timeoutMsecs)
		{
			if (reqState == curState)
				return BSCR.Status.S_SUCCESS;

			if ((reqState == BSCR.State.OPEN) ||
				(reqState == BSCR.State.FP_ENABLED) ||
				(reqState == BSCR.State.SC_ENABLED) ||
				(reqState == BSCR.State.BOTH_ENABLED))
			{
				if (!mgrThreadRunning)
				{
					StartManagerThread();
				}
			}

			// reqInProgress is the only guard against overlapping requests; it is cleared after
			// the wait whether or not the request completed.
			if (reqInProgress)
			{
				RaiseStatusUpdated("Request already in progress.");
				return BSCR.Status.E_FAILED;
			}
		
			reqInProgress = true;
			reqStatus = BSCR.Status.E_NOT_READY;
			// Resetting before waking the manager keeps a signal left by an earlier request from
			// ending this wait early.
			reqSemaphore.Reset();
			mgrSemaphore.Set();
			// With zero or a negative timeout the call only yields, so it usually returns
			// E_NOT_READY even though the manager keeps working toward reqState.
			if (timeoutMsecs > 0)
				reqSemaphore.WaitOne(timeoutMsecs, false);
			else
				Thread.Sleep(0);
			reqInProgress = false;

			if (reqStatus == BSCR.Status.E_NOT_READY)
				RaiseStatusUpdated("Request timed out.");
			
			return reqStatus;
		}

		//
		// PRIVATE SECTION
		//
		private byte _mdpStatusByte;
		private string _dataPortName;
		/// <summary>
		/// Wakes the manager loop. IssueRequest, OnPowerNotify and the message handlers set it; it
		/// resets after releasing one wait.
		/// </summary>
		private AutoResetEvent mgrSemaphore;
		/// <summary>
		/// Signalled by manage once curState equals reqState during a request.
		/// </summary>
		private ManualResetEvent reqSemaphore;
		private BSCR.Status reqStatus;
		private bool reqInProgress;
		private bool fSysSuspend;
		private bool fInCradle;
		private bool abortMgrThread;
		private bool mgrThreadRunning;
		/// <summary>
		/// The checksum the unit announced in its download response, compared with
		/// downloadFileChecksumCalc when the file is complete.
		/// </summary>
		private uint downloadFileChecksumRead;
		/// <summary>
		/// Next write position in downloadFileData.
		/// </summary>
		private uint downloadFileDataIndex;
		/// <summary>
		/// Sequence number expected in the next data packet; it is a byte, so it wraps from 255 to
		/// 0.
		/// </summary>
		private byte downloadFileSequence;
		private byte[] downloadFileData;
		private uint downloadFileChecksumCalc;
		/// <summary>
		/// powerOn opens this port and treats that as powering the unit on; while it is non-null,
		/// powerOn does nothing more.
		/// </summary>
		private MDPSerialPort powerControlPort;
		private MDPSerialPort dataPort;
		private PowerManagement unitPowerManager;
		private bool powerNotificationsOn;
		/// <summary>
		/// Port names captured just before powerOn opens the power port; findMDPChannel compares
		/// against them to find the newly appeared data port.
		/// </summary>
		private string[] portsBefore;
		/// <summary>
		/// Downloaded files are written into this directory as name.bin.
		/// </summary>
		private const String DefaultFileDir = "\\UPEK\\EIM";

		/// <summary>
		/// Target state, set by callers and forced to CLOSED by OnPowerNotify unless auto-recovery
		/// is enabled.
		/// </summary>
		public BSCR.State reqState;
		/// <summary>
		/// Changed only through setState, so every change raises StateChanged.
		/// </summary>
		public BSCR.State curState;
		/// <summary>
		/// When set, open() requests version information once the data channel is open and no
		/// version has been read yet.
		/// </summary>
		public bool fVersionReq;
		public bool fDownloadReq;
		public bool AutoRecoverOnResume;
		public bool AutoRecoverOnDecradle;
		public BSCR.Peripheral reqPeripheral;
		public bool fVersionCmplt;
		public bool fDownloadCmplt;
		/// <summary>
		/// Set by OnPowerNotify to force one powerOff on the next manage pass; manage clears it
		/// after that power-off.
		/// </summary>
		public bool fReset;
		public int VersionMajor;
		public int VersionMinor;
		public String FirmwareDate;
		public uint serialNumber;
		public BSCR.Peripheral curPeripheral;
		public string DownloadFileName;
		public int DownloadFileReceived;
		public int DownloadFileSize;

		private void RaiseStatusUpdated(String message)
		{
			if (StatusUpdated != null)
			{
				StatusUpdated(this, new BSCRStatusUpdatedEventArgs(message));
			}
		}

		private void RaiseStateChanged(BSCR.State state)
		{
			if (StateChanged != null)
			{
				StateChanged(this, new BSCRStateChangedEventArgs(state));
			}
		}

		private void RaiseManagerThreadStarted()
		{
		    if (ManagerThreadStarted != null)
		    {
		        ManagerThreadStarted(this, new EventArgs());
		    }
		    RaiseStatusUpdated("Manager thread started.");
		}
		
		private void RaiseManagerThreadStopped()
		{
		    if (ManagerThreadStopped != null)
		    {
		        ManagerThreadStopped(this, new EventArgs());
		    }
		    RaiseStatusUpdated("Manager thread terminated.");
		}
		
		/// <summary>
		/// Returns true if the directory of filename exists or was created, and false only when
		/// creation throws. For DefaultFileDir + "\\name.bin" the directory checked is "\UPEK\EIM".
		/// </summary>
		private bool FirmwareDirExists(string filename)
		{
			string dir = Path.GetDirectoryName(filename);
			if (!Directory.Exists(dir))
			{
				try
				{
					RaiseStatusUpdated("Creating firmware directory.");
					Directory.CreateDirectory(dir);
					return true;
				}
				catch (Exception e)
				{
					RaiseStatusUpdated("Firmware directory not created:\r\n" + e.Message);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// AC power online or a charging battery counts as the cradle. Unless AutoRecoverOnDecradle
		/// is set, that also sets reqState to CLOSED, so the unit stays closed after removal. With
		/// the flag set, the earlier reqState applies again once manage sees the unit out of the
		/// cradle. Suspend and AutoRecoverOnResume work the same way. Setting mgrSemaphore at the
		/// end makes manage act on the change without waiting for its 100 ms timeout.
		/// </summary>
		private void OnPowerNotify(object sender, EventArgs e)
		{
			PowerManagement.PowerInfo pinfo = unitPowerManager.GetNextPowerInfo();
			if ((pinfo.ACLineStatus == PowerManagement.ACLineStatus.OnLine) ||
			    (pinfo.BatteryFlag == PowerManagement.BatteryFlags.Charging))
			{
				fInCradle = true;
				fReset = true;
				if (!AutoRecoverOnDecradle)
				{
					reqState = BSCR.State.CLOSED;
				}
				RaiseStatusUpdated("Handheld detected in cradle condition.");
			}
			else if (fInCradle == true)
			{
				fInCradle = false;
				RaiseStatusUpdated("BSCR removed from cradle.");
			}
			
			if (pinfo.Flags == PowerManagement.SystemPowerStates.Suspend)
			{
				fSysSuspend = true;
				fReset = true;
				if (!AutoRecoverOnResume)
				{
					reqState = BSCR.State.CLOSED;
				}
				RaiseStatusUpdated("Handheld detected system suspend.");
			}
			else if (fSysSuspend == true)
			{
				fSysSuspend = false;
				RaiseStatusUpdated("Handheld detected system resume. reqState: " + reqState.ToString());
			}
		
			mgrSemaphore.Set();
		}

		/// <summary>
		/// Waits at most 100 ms between passes, so manage also runs as a poll when nothing signals
		/// it.
		/// </summary>
		private void manageThread(object state)
		{
			mgrThreadRunning = true;
			RaiseManagerThreadStarted();
			while (!abortMgrThread)
			{
				mgrSemaphore.WaitOne(100, false);
				manage();
			}
			mgrThreadRunning = false;
			RaiseManagerThreadStopped();
		}

		/// <summary>
		/// While fSysSuspend or fInCradle stays set, every pass powers off and skips the switch.
		/// Only OnPowerNotify clears those flags. The enabled cases first power off if a different
		/// non-Cypress reader is active, then open, then enable. For example, with curPeripheral
		/// FP_READER and reqState SC_ENABLED the pass runs powerOff, open and enableSCReader. A
		/// non-success status stops the chain, and the next pass tries again.
		/// </summary>
		private BSCR.Status manage()
		{
			BSCR.Status status = BSCR.Status.S_SUCCESS;

			if ((fReset == true) || (fSysSuspend == true) || (fInCradle == true))
			{
				status = powerOff();
				fReset = false;
			}

			if ((fInCradle == false) && (fSysSuspend == false))
			{
				// A version or download reply sets its completion flag on another path; this moves
				// the state back to OPEN so the request can be seen as reached.
				if ((curState == BSCR.State.VERSION_IN_PROGRESS) && (fVersionCmplt == true))
					setState(BSCR.State.OPEN);
				if ((curState == BSCR.State.DOWNLOAD_IN_PROGRESS) && (fDownloadCmplt == true))
					setState(BSCR.State.OPEN);

				switch (reqState)
				{
					case BSCR.State.CLOSED:
						status = close();
						break;
					case BSCR.State.OPEN:
						status = open();
						break;
					case BSCR.State.SUSPENDED:
						status = powerOff();
						break;
					case BSCR.State.FP_ENABLED:
						if (curState != BSCR.State.FP_ENABLED)
						{
							reqPeripheral = BSCR.Peripheral.FP_READER;
							if ((curPeripheral == BSCR.Peripheral.SC_READER) ||
								(curPeripheral == BSCR.Peripheral.BOTH_READER))
							{
								status = powerOff();
							}
							if (status == BSCR.Status.S_SUCCESS)
								status = open();
							if (status == BSCR.Status.S_SUCCESS)
								status = enableFPReader();
						}
						break;
					case BSCR.State.BOTH_ENABLED:
						if (curState != BSCR.State.BOTH_ENABLED)
						{
							reqPeripheral = BSCR.Peripheral.BOTH_READER;
							if ((curPeripheral == BSCR.Peripheral.FP_READER) ||
								(curPeripheral == BSCR.Peripheral.SC_READER))
							{
								status = powerOff();
							}
							if (status == BSCR.Status.S_SUCCESS)
								status = open();							
							if (status == BSCR.Status.S_SUCCESS)
								status = enableBothReader();
						}
						break;
					case BSCR.State.SC_ENABLED:
						if (curState != BSCR.State.SC_ENABLED)
						{
							reqPeripheral = BSCR.Peripheral.SC_READER;
							if ((curPeripheral == BSCR.Peripheral.FP_READER) ||
								(curPeripheral == BSCR.Peripheral.BOTH_READER))
							{
								status = powerOff();
							}
							if (status == BSCR.Status.S_SUCCESS)
								status = open();
							if (status == BSCR.Status.S_SUCCESS)
								status = enableSCReader();
						}
						break;
					case BSCR.State.FP_CYPRESS_ENABLED:
						if (curState != BSCR.State.FP_CYPRESS_ENABLED)
						{
							reqPeripheral = BSCR.Peripheral.FP_READER_CYPRESS;
							if ((curPeripheral == BSCR.Peripheral.FP_READER) ||
								(curPeripheral == BSCR.Peripheral.SC_READER) ||
								(curPeripheral == BSCR.Peripheral.BOTH_READER))
							{
								status = powerOff();
							}
							if (status == BSCR.Status.S_SUCCESS)
								status = open();
						}
						break;
					case BSCR.State.SC_CYPRESS_ENABLED:
						if (curState != BSCR.State.SC_CYPRESS_ENABLED)
						{
							reqPeripheral = BSCR.Peripheral.SC_READER_CYPRESS;
							if ((curPeripheral == BSCR.Peripheral.FP_READER) ||
								(curPeripheral == BSCR.Peripheral.SC_READER) ||
								(curPeripheral == BSCR.Peripheral.BOTH_READER))
							{
								status = powerOff();
							}
							if (status == BSCR.Status.S_SUCCESS)
								status = open();
						}
						break;
					// An unrecognised target is treated as a request to close and reported as an
					// internal error.
					default:
						reqState = BSCR.State.CLOSED;
						close();
						status = BSCR.Status.E_INTERNAL_ERROR;
						break;
				}
			}

			// Completion needs an exact match. For OPEN with fVersionReq set, the first pass sends
			// the request and leaves VERSION_IN_PROGRESS. Only the pass after the reply, which
			// sets OPEN at the check above, releases the caller.
			if ((reqInProgress == true) && (curState == reqState))
			{
				reqStatus = BSCR.Status.S_SUCCESS;
				reqSemaphore.Set();
			}
			return status;
		}

		/// <summary>
		/// Always raises StateChanged and always returns success; the status text is logged only
		/// when the state actually changes.
		/// </summary>
		private BSCR.Status setState(BSCR.State newState)
		{
			if (curState != newState)
				RaiseStatusUpdated("BSCR state changed: " + curState.ToString() + " => " + newState.ToString());
			curState = newState;
			RaiseStateChanged(curState);
			return BSCR.Status.S_SUCCESS;
		}

		/// <summary>
		/// Each step runs only if the previous one succeeded. getVersion and downloadFile return
		/// E_NOT_READY while waiting for the unit, which also holds back the enable call in manage
		/// until a later pass.
		/// </summary>
		private BSCR.Status open()
		{
			BSCR.Status status = powerOn();
			if (status == BSCR.Status.S_SUCCESS)
				status = openMDPChannel();
			if ((status == BSCR.Status.S_SUCCESS) && fVersionReq && !fVersionCmplt)
				status = getVersion();
			if ((status == BSCR.Status.S_SUCCESS) && fDownloadReq && !fDownloadCmplt)
				status = downloadFile();
			return status;
		}

		/// <summary>
		/// If powerOff fails, nothing is reset and the state stays as it was. Removing a newly
		/// built delegate still unsubscribes, because delegates compare equal by target and method.
		/// </summary>
		private BSCR.Status close()
		{
			BSCR.Status status = powerOff();
			if (status == BSCR.Status.S_SUCCESS)
			{
				fVersionCmplt = false;
				fDownloadCmplt = false;
				VersionMajor = 0;
				VersionMinor = 0;
				serialNumber = 0;
				FirmwareDate = "";
				reqPeripheral = (BSCR.Peripheral)BSCR.NO_PERIPHERAL;
				if (powerNotificationsOn == true)
				{
					unitPowerManager.DisableNotifications();
					unitPowerManager.PowerNotify -= new EventHandler(OnPowerNotify);
					powerNotificationsOn = false;
				}
				StopManagerThread();
				setState(BSCR.State.CLOSED);
			}

			return status;
		}

		/// <summary>
		/// Reads the "Aku" value under HKLM\SYSTEM\Versions, defaults to "0" when the key or value
		/// is missing, and strips one leading dot; for example ".5.2" becomes "5.2".
		/// </summary>
		private String GetAKUVersion()
		{
			RegistryKey myKey = null;
			String query = "0";
			try 
			{
				myKey = Registry.LocalMachine.OpenSubKey( @"SYSTEM\Versions" );
				if (myKey != null)
					query = (String)myKey.GetValue("Aku", query);
				if (query.StartsWith("."))
				{
					query = query.Substring(1);
				}
			}
			finally
			{
				if( myKey != null )
					myKey.Close();
			}
			return query;
		}

		/// <summary>
		/// Compares only the part before the first dot. For "4.1" the data channel and the power
		/// port are closed. For "5.2" both stay open, so a later powerOn and openMDPChannel return
		/// success without reopening. int.Parse throws if that part is not a number, and the call
		/// sits outside the try.
		/// </summary>
		private BSCR.Status powerOff()
		{
			BSCR.Status status;
			
			String akuVersion = GetAKUVersion();
			RaiseStatusUpdated("OS Version: " + akuVersion);
			if (int.Parse(akuVersion.Split('.')[0]) < 5)
			{
				closeMDPChannel();
			}
			DataPortName = "";
			if (powerControlPort != null)
			{
				setState(BSCR.State.POWERED_ON);
				RaiseStatusUpdated("Powering off BSCR.");
				try
				{
					if (int.Parse(akuVersion.Split('.')[0]) < 5)
					{
						powerControlPort.Close();
						powerControlPort = null;
					}
					curPeripheral = (BSCR.Peripheral)BSCR.NO_PERIPHERAL;
					setState(BSCR.State.SUSPENDED);
					status = BSCR.Status.S_SUCCESS;
				}
				catch (Exception e)
				{
					RaiseStatusUpdated("Error powering off:\r\n" + e.Message);
					status = BSCR.Status.E_INTERNAL_ERROR;
				}
			}
			else
			{
				status = BSCR.Status.S_SUCCESS;
			}
			return status;
		}

		/// <summary>
		/// The port list is captured before the power port opens, because findMDPChannel looks for
		/// the port that appears after that. Power notifications are subscribed only once, until
		/// close() removes them. If opening fails, close() runs, which also stops the manager loop.
		/// </summary>
		private BSCR.Status powerOn()
		{
			BSCR.Status status;
			
			if (powerControlPort == null)
			{
				if (fInCradle == false)
				{
					try
					{
						RaiseStatusUpdated("Powering on BSCR.");
						setState(BSCR.State.OPENING);
						
						portsBefore = SerialPort.GetPortNames();
						RaiseStatusUpdated("portsBefore.Length=" + portsBefore.Length.ToString());

						powerControlPort = new MDPSerialPort();
						powerControlPort.Open();
						setState(BSCR.State.POWERED_ON);

						if (powerNotificationsOn == false)
						{
							unitPowerManager.PowerNotify += new EventHandler(OnPowerNotify);
							unitPowerManager.EnableNotifications();
							powerNotificationsOn = true;
						}
	
						status = BSCR.Status.S_SUCCESS;
					}
					catch (Exception e)
					{
						RaiseStatusUpdated("Error powering on:\r\n" + e.Message);
						powerControlPort = null;
						close();
						status = BSCR.Status.E_INTERNAL_ERROR;
					}
				}
				else
				{
					RaiseStatusUpdated("Cannot power on BSCR while in the cradle.");
					powerOff();
					status = BSCR.Status.E_NOT_READY;
				}
			}
			else
			{
				status = BSCR.Status.S_SUCCESS;
			}

			return status;
		}

		/// <summary>
		/// Takes the first name in the current list that is missing from portsBefore; for example,
		/// before {COM1, COM2} and after {COM1, COM2, COM9} gives COM9. If no new name appears it
		/// returns E_NOT_READY and a later pass searches again. It relies on powerOn having filled
		/// portsBefore.
		/// </summary>
		private BSCR.Status findMDPChannel()
		{
			if (DataPortName != "") return BSCR.Status.S_SUCCESS;
			BSCR.Status status = BSCR.Status.E_NOT_READY;
			int i;
			int j;
			string[] portsAfter;
			
			portsAfter = SerialPort.GetPortNames();

			for (i = 0; i < portsAfter.Length; i++)
			{
				for (j = 0; j < portsBefore.Length; j++)
				{
					if (portsAfter[i].Equals(portsBefore[j])) break;
				}
				
				if (j == portsBefore.Length)
				{
					DataPortName = String.Copy(portsAfter[i]);
					status = BSCR.Status.S_SUCCESS;
					break;
				}
			}
			return status;
		}

		/// <summary>
		/// The message handler is attached only after Open succeeds. On failure dataPort is
		/// cleared, but DataPortName keeps the found name, so the next attempt reuses it instead of
		/// searching.
		/// </summary>
		private BSCR.Status openMDPChannel()
		{
			BSCR.Status status;

			if (dataPort != null) return BSCR.Status.S_SUCCESS;

			status = findMDPChannel();

			if (status ==BSCR.Status.S_SUCCESS)
			{				
				dataPort = new MDPSerialPort(DataPortName, BSCR7000.DefaultBaudRate);
				try
				{
					dataPort.Open();
					dataPort.OnMDPMessage += new MDPSerialPort.MDPMessageHandler(HandleMDPMessage);
					RaiseStatusUpdated(DataPortName + " open.");
					setState(BSCR.State.OPEN);
					status = BSCR.Status.S_SUCCESS;
				}
				catch
				{
					dataPort = null;
					RaiseStatusUpdated("Error opening: " + DataPortName);
					status = BSCR.Status.E_INTERNAL_ERROR;
				}
			}
			return status;
		}

		/// <summary>
		/// Detaching the handler before closing stops further messages from reaching the handlers.
		/// If Close throws, dataPort stays set.
		/// </summary>
		private BSCR.Status closeMDPChannel()
		{
			BSCR.Status status;
			
			if (dataPort != null)
			{				
				try
				{
					dataPort.OnMDPMessage -= new MDPSerialPort.MDPMessageHandler(HandleMDPMessage);
					dataPort.Close();
					dataPort = null;
					RaiseStatusUpdated(DataPortName + " closed.");
					status = BSCR.Status.S_SUCCESS;
				}
				catch (Exception e)
				{
					RaiseStatusUpdated(dataPort.Port.PortName + " unable to be closed:\r\n" + e.Message);
					status = BSCR.Status.E_INTERNAL_ERROR;
				}
			}
			else
			{
				status = BSCR.Status.S_SUCCESS;
			}

			return status;
		}

		/// <summary>
		/// From OPEN it clears the old version data, sends the request and moves to
		/// VERSION_IN_PROGRESS; HandleBSCR7000VersionResponseMsg later sets fVersionCmplt and wakes
		/// the loop. Any state other than OPEN or a transfer in progress returns E_INTERNAL_ERROR.
		/// </summary>
		private BSCR.Status getVersion()
		{
			if (fVersionCmplt)
			{
				if (curState == BSCR.State.VERSION_IN_PROGRESS)
					setState(BSCR.State.OPEN);
				return BSCR.Status.S_SUCCESS;
			}

			switch (curState)
			{
				case BSCR.State.OPEN:
					fVersionCmplt = false;
					VersionMajor = 0;
					VersionMinor = 0;
					serialNumber = 0;
					FirmwareDate = "";
					SendBSCR7000VersionRequest();
					setState(BSCR.State.VERSION_IN_PROGRESS);
					return BSCR.Status.E_NOT_READY;
				case BSCR.State.VERSION_IN_PROGRESS:
				case BSCR.State.DOWNLOAD_IN_PROGRESS:
					return BSCR.Status.E_NOT_READY;
				default:
					break;
			}
			return BSCR.Status.E_INTERNAL_ERROR;
		}

		/// <summary>
		/// Follows the same pattern as getVersion. From OPEN it clears all transfer state, sends
		/// the request and waits in DOWNLOAD_IN_PROGRESS until a response handler sets
		/// fDownloadCmplt. Re-setting DOWNLOAD_IN_PROGRESS only raises StateChanged again.
		/// </summary>
		private BSCR.Status downloadFile()
		{
			if (fDownloadCmplt)
			{
				return BSCR.Status.S_SUCCESS;
			}

			switch (curState)
			{
				case BSCR.State.OPEN:
					fDownloadCmplt = false;
					DownloadFileSize = 0;
					DownloadFileReceived = 0;
					DownloadFileName = "";
					downloadFileDataIndex = 0;
					downloadFileSequence = 0;
					downloadFileData = null;
					downloadFileChecksumRead = 0;
					downloadFileChecksumCalc = 0;
					SendBSCR7000DownloadRequest();
					setState(BSCR.State.DOWNLOAD_IN_PROGRESS);
					return BSCR.Status.E_NOT_READY;
				case BSCR.State.VERSION_IN_PROGRESS:
					return BSCR.Status.E_NOT_READY;
				case BSCR.State.DOWNLOAD_IN_PROGRESS:
					setState(BSCR.State.DOWNLOAD_IN_PROGRESS);
					return BSCR.Status.E_NOT_READY;
				default:
					return BSCR.Status.E_INTERNAL_ERROR;
			}
		}

		/// <summary>
		/// Sends the activation command and, without waiting for a reply, closes the data channel
		/// and marks the reader enabled; FP_OPENING lasts only within this call. With the channel
		/// closed, no further MDP messages arrive.
		/// </summary>
		private BSCR.Status enableFPReader()
		{
			BSCR.Status status;

			if (curState == BSCR.State.FP_ENABLED)
				return BSCR.Status.S_SUCCESS;

			switch (curState)
			{
				case BSCR.State.OPEN:
					setState(BSCR.State.FP_OPENING);
					status = BSCR.Status.E_NOT_READY;
					SendBSCR7000ActivatePeripheral(BSCR7000.MessageValues.BSCR7000.ActivatePeripheral.UPEKNoCypress);
					closeMDPChannel();
					setState(BSCR.State.FP_ENABLED);
					curPeripheral = BSCR.Peripheral.FP_READER;
					status = BSCR.Status.S_SUCCESS;
					break;
				case BSCR.State.VERSION_IN_PROGRESS:
				case BSCR.State.DOWNLOAD_IN_PROGRESS:
				case BSCR.State.FP_OPENING:
					return BSCR.Status.E_NOT_READY;
				default:
					status = BSCR.Status.E_INTERNAL_ERROR;
					break;
			}
			return status;
		}

		/// <summary>
		/// Same sequence as enableFPReader, using the command for both readers.
		/// </summary>
		private BSCR.Status enableBothReader()
		{
			BSCR.Status status;

			if (curState == BSCR.State.BOTH_ENABLED)
				return BSCR.Status.S_SUCCESS;

			switch (curState)
			{
				case BSCR.State.OPEN:
					setState(BSCR.State.BOTH_OPENING);
					status = BSCR.Status.E_NOT_READY;
					SendBSCR7000ActivatePeripheral(BSCR7000.MessageValues.BSCR7000.ActivatePeripheral.BothNoCypress);
					closeMDPChannel();
					setState(BSCR.State.BOTH_ENABLED);
					curPeripheral = BSCR.Peripheral.BOTH_READER;
					status = BSCR.Status.S_SUCCESS;
					break;
				case BSCR.State.VERSION_IN_PROGRESS:
				case BSCR.State.DOWNLOAD_IN_PROGRESS:
				case BSCR.State.BOTH_OPENING:
					return BSCR.Status.E_NOT_READY;
				default:
					status = BSCR.Status.E_INTERNAL_ERROR;
					break;
			}
			return status;
		}

		/// <summary>
		/// Same sequence as enableFPReader, using the smart-card reader command.
		/// </summary>
		private BSCR.Status enableSCReader()
		{
			BSCR.Status status;

			if (curState == BSCR.State.SC_ENABLED)
				return BSCR.Status.S_SUCCESS;

			switch (curState)
			{
				case BSCR.State.OPEN:
					setState(BSCR.State.SC_OPENING);
					status = BSCR.Status.E_NOT_READY;
					SendBSCR7000ActivatePeripheral(BSCR7000.MessageValues.BSCR7000.ActivatePeripheral.SCRNoCypress);
					closeMDPChannel();
					setState(BSCR.State.SC_ENABLED);
					curPeripheral = BSCR.Peripheral.SC_READER;
					status = BSCR.Status.S_SUCCESS;
					break;
				case BSCR.State.VERSION_IN_PROGRESS:
				case BSCR.State.DOWNLOAD_IN_PROGRESS:
				case BSCR.State.SC_OPENING:
					return BSCR.Status.E_NOT_READY;
				default:
					status = BSCR.Status.E_INTERNAL_ERROR;
					break;
			}
			return status;
		}

		/// <summary>
		/// Drops messages addressed to other MDP ports; the first data byte selects the handler,
		/// and unknown IDs are ignored.
		/// </summary>
		private void HandleMDPMessage(MDPMessage msg)
		{
			byte[] data = msg.Data;
			byte port = msg.Port;

			if (port != BSCR7000.MDPPorts.BSCR7000)
				return;

			switch (data[0])
			{
				case BSCR7000.MessageIDs.BSCR7000.NULL:
					HandleBSCR7000NullMsg(data);
					break;
				case BSCR7000.MessageIDs.BSCR7000.VersionResponse:
					HandleBSCR7000VersionResponseMsg(data);
					break;
				case BSCR7000.MessageIDs.BSCR7000.Event:
					HandleBSCR7000EventMsg(data);
					break;
				case BSCR7000.MessageIDs.BSCR7000.FileUploadResponse:
					HandleBSCR7000FileUploadResponseMsg(data);
					break;
				case BSCR7000.MessageIDs.BSCR7000.FileDownloadResponse:
					HandleBSCR7000FileDownloadResponseMsg(data);
					break;
				case BSCR7000.MessageIDs.BSCR7000.FileDataTransfer:
					HandleBSCR7000FileDataTransferMsg(data);
					break;
				case BSCR7000.MessageIDs.BSCR7000.FileDataResponse:
					HandleBSCR7000FileDataResponseMsg(data);
					break;
				default:
					break;
			}
		}

		private void HandleBSCR7000NullMsg(byte[] data)
		{
			RaiseStatusUpdated("--- RX: Null Msg ---");
			RaiseStatusUpdated("--------------------");
		}

		/// <summary>
		/// Layout: data[1] status, data[2] major version in the high nibble and minor in the low
		/// nibble, then the date text from offset 3, and the serial number in data[15..18] with the
		/// most significant byte first. For example, bytes 00 12 34 56 give 0x00123456. newInfo
		/// only decides whether the values are logged.
		/// </summary>
		private void HandleBSCR7000VersionResponseMsg(byte[] data)
		{
			bool newInfo = false;
			if (VersionMajor != (data[2] >> 4))
			{
				VersionMajor = (data[2] >> 4);
				newInfo = true;
			}
			if (VersionMinor != (data[2] & 0x0f))
			{
				VersionMinor = (data[2] & 0x0f);
				newInfo = true;
			}
			if (FirmwareDate != System.Text.Encoding.ASCII.GetString(data, 3, BSCR7000.VersionStringLength))
			{
				FirmwareDate = System.Text.Encoding.ASCII.GetString(data, 3, BSCR7000.VersionStringLength);
				newInfo = true;
			}
			uint tempSerialNumber = (uint)data[15] << 8;
			tempSerialNumber += data[16];
			tempSerialNumber <<= 8;
			tempSerialNumber += data[17];
			tempSerialNumber <<= 8;
			tempSerialNumber += data[18];
			if (serialNumber != tempSerialNumber)
			{
				serialNumber = tempSerialNumber;
				newInfo = true;
			}
			this.MDPStatusByte = data[1];

			RaiseStatusUpdated("--- RX: VersionResponse Msg ---");
			if (newInfo == true)
			{
				RaiseStatusUpdated("Version: " + VersionString +
					"  (" + FirmwareDate + ")");
				RaiseStatusUpdated("Serial Number: " + serialNumber.ToString("X8"));
			}
			RaiseStatusUpdated("Status: (" +
				this.MDPStatusByte.ToString("X2") + ")");

			RaiseStatusUpdated("-------------------------------");
			fVersionCmplt = true;
			mgrSemaphore.Set();
		}

		private void HandleBSCR7000EventMsg(byte[] data)
		{
			this.MDPStatusByte = data[1];

			RaiseStatusUpdated("--- RX: Event Msg ---");
			RaiseStatusUpdated("Status: (" +
				this.MDPStatusByte.ToString("X2") + ")");

			RaiseStatusUpdated("---------------------");
		}

		private void HandleBSCR7000FileUploadResponseMsg(byte[] data)
		{
			this.MDPStatusByte = data[1];

			RaiseStatusUpdated("--- RX: FileUploadResponse Msg ---");
			RaiseStatusUpdated("Status: (" +
				this.MDPStatusByte.ToString("X2") + ")");

			RaiseStatusUpdated("UploadStatus: (" +
				data[2].ToString("X2") + ")");

			RaiseStatusUpdated("----------------------------------");
		}

		/// <summary>
		/// On OK, the file size and checksum are read most significant byte first from offsets 3
		/// and 7, and the receive buffer is sized to the file. Any other status ends the download
		/// at once by marking it complete and waking the loop.
		/// </summary>
		private void HandleBSCR7000FileDownloadResponseMsg(byte[] data)
		{
			this.MDPStatusByte = data[1];

			RaiseStatusUpdated("--- RX: FileDownloadResponse Msg ---");
			RaiseStatusUpdated("Status: (" +
				this.MDPStatusByte.ToString("X2") + ")");

			RaiseStatusUpdated("DownloadStatus: (" +
				data[2].ToString("X2") + ")");

			RaiseStatusUpdated("--------------------------------");
			switch (data[2])
			{
				case BSCR7000.MessageValues.BSCR7000.FileDownloadResponse.Status.OK:
					DownloadFileSize = (int)StoreFetch.FetchUInt32(data, StoreFetch.Endian.MSBFirst, 3);
					downloadFileChecksumRead = StoreFetch.FetchUInt32(data, StoreFetch.Endian.MSBFirst, 7);
					DownloadFileReceived = 0;
					downloadFileData = new byte[DownloadFileSize];
					downloadFileDataIndex = 0;
					break;
				case BSCR7000.MessageValues.BSCR7000.FileDownloadResponse.Status.NoFile:
					RaiseStatusUpdated("No file to download");
					fDownloadCmplt = true;
					mgrSemaphore.Set();
					break;
				default:
					RaiseStatusUpdated("Unknown error");
					fDownloadCmplt = true;
					mgrSemaphore.Set();
					break;
			}
		}

		/// <summary>
		/// A packet's payload is data[2] through data[Length-2]; the last byte is not stored. For
		/// example, a 67-byte packet adds 64 bytes. The checksum is a plain sum of payload bytes in
		/// a uint. The first 16 file bytes hold the name, and only the bytes after them are written
		/// to disk.
		/// </summary>
		private void HandleBSCR7000FileDataTransferMsg(byte[] data)
		{
			uint i;
			int dataToStore;
			string filename;

			if (data[1] == downloadFileSequence)
			{
				dataToStore = data.Length - 3;
				DownloadFileReceived += dataToStore;
				for (i=0; i<dataToStore; i++)
				{
					downloadFileChecksumCalc += data[2+i];
					downloadFileData[downloadFileDataIndex++] = data[2+i];
				}

				// Once more than 16 bytes have arrived the name is known. If that file already
				// exists, the counters are set as if complete, and the download ends without
				// writing.
				if ((DownloadFileReceived>16) && (DownloadFileName == ""))
				{
					// This is the first packet.
					filename = System.Text.Encoding.ASCII.GetString(downloadFileData, 0, 16);
					DownloadFileName = DefaultFileDir + "\\" + filename + ".bin";
					if (File.Exists(DownloadFileName) == true)
					{
                        DownloadFileReceived = DownloadFileSize;
						downloadFileChecksumCalc = downloadFileChecksumRead;

	                    RaiseStatusUpdated("File already exists, aborting download.");

						fDownloadCmplt = true;
						mgrSemaphore.Set();
						SendBSCR7000FileDataResponse(0x01);
	                    return;
					}
				}

				// The acknowledgement is sent before downloadFileSequence advances, so it carries
				// the sequence of the packet just stored.
				SendBSCR7000FileDataResponse(BSCR7000.MessageValues.BSCR7000.FileDataResponse.Status.Next);

				if (DownloadFileReceived == DownloadFileSize)
				{
					// Verify the checksum and store the file data.
					if (downloadFileChecksumCalc == downloadFileChecksumRead)
					{
                        // Builds the name here if the whole file arrived without ever exceeding 16
                        // bytes.
                        if (DownloadFileName == "")
                        {
						    filename = System.Text.Encoding.ASCII.GetString(downloadFileData, 0, 16);
						    DownloadFileName = DefaultFileDir + "\\" + filename + ".bin";
                    	}
						if (FirmwareDirExists(DownloadFileName) == true)
						{
							BinaryWriter bw = new BinaryWriter(new FileStream(DownloadFileName, FileMode.Create,FileAccess.Write));
							bw.BaseStream.Write(downloadFileData, 16, DownloadFileSize-16);
                            bw.Close();
							RaiseStatusUpdated("Created file: " + DownloadFileName);
						}
						else
						{
							RaiseStatusUpdated("Unable to create file path.");
						}
					}
					else
					{
						RaiseStatusUpdated("File checksum error");
					}							
					fDownloadCmplt = true;
					mgrSemaphore.Set();
										
				}
				else
				{
					downloadFileSequence++;
				}
			}
			else
			{
				SendBSCR7000FileDataResponse(BSCR7000.MessageValues.BSCR7000.FileDataResponse.Status.Sequence);
				RaiseStatusUpdated("Download File sequence error");
				fDownloadCmplt = true;
				mgrSemaphore.Set();
				return;
			}
		}
		
		/// <summary>
		/// Only logged; the contents are not used.
		/// </summary>
		private void HandleBSCR7000FileDataResponseMsg(byte[] data)
		{
			RaiseStatusUpdated("--- RX: DataResponse Msg ----");

			RaiseStatusUpdated("--------------------------------");
		}

		/// <summary>
		/// Sends the message ID plus a zero byte; the request is dropped silently if no data port
		/// is open.
		/// </summary>
		private void SendBSCR7000VersionRequest()
		{
			byte[] data = new byte[2];

			if (dataPort == null) return;

			data[0] = BSCR7000.MessageIDs.BSCR7000.VersionRequest;
			data[1] = 0x00;
			dataPort.Send(new MDPMessage(BSCR7000.MDPPorts.BSCR7000, data));

			RaiseStatusUpdated("Requesting version information ...");
		}

		private void SendBSCR7000DownloadRequest()
		{
			byte[] data = new byte[2];

			if (dataPort == null) return;

			data[0] = BSCR7000.MessageIDs.BSCR7000.FileDownloadRequest;
			data[1] = 0x00;
			dataPort.Send(new MDPMessage(BSCR7000.MDPPorts.BSCR7000, data));

			RaiseStatusUpdated("Requesting calibration download ...");
		}

		/// <summary>
		/// The command byte picks the peripheral and follows the message ID; the request is dropped
		/// silently without a data port.
		/// </summary>
		private void SendBSCR7000ActivatePeripheral(byte cmd)
		{
			byte[] data = new byte[3];

			if (dataPort == null) return;

			data[0] = BSCR7000.MessageIDs.BSCR7000.ActivatePeripheral;
			data[1] = cmd;
			data[2] = 0x00;
			dataPort.Send(new MDPMessage(BSCR7000.MDPPorts.BSCR7000, data));

			RaiseStatusUpdated("Sent peripheral activation cmd: " + cmd.ToString());
		}

		/// <summary>
		/// Echoes the current downloadFileSequence with the given status so the unit can match the
		/// reply to its packet.
		/// </summary>
		private void SendBSCR7000FileDataResponse(byte status)
		{
			byte[] data = new byte[4];

			if (dataPort == null) return;

			data[0] = BSCR7000.MessageIDs.BSCR7000.FileDataResponse;
			data[1] = downloadFileSequence;
			data[2] = status;
			data[3] = 0x00;
			dataPort.Send(new MDPMessage(BSCR7000.MDPPorts.BSCR7000, data));
		}
	}
}
