/*
 * Stand-in for BSCR.DLL, Symbol's Windows CE driver of the Biometric Smart Card
 * Reader sled. There is no sled on this machine: this file plays the driver and
 * a sled that is always attached, with the states, peripherals and return codes
 * of the BSCRDLL header (src/BSCR.cs). Every state change and status message is
 * handed to the handlers at once, on the calling thread.
 */
#include <stdio.h>
#include <string.h>

enum { S_SUCCESS, E_NOT_READY, E_INTERNAL_ERROR, E_FAILED };
enum { INVALID, CLOSED, OPENING, POWERED_ON, OPEN, SUSPENDED,
       VERSION_IN_PROGRESS, DOWNLOAD_IN_PROGRESS, FP_OPENING, FP_ENABLED };
enum { FP_READER = 1, SC_READER_CYPRESS = 5 };

#define MAX_FIRMWARE_DATE_LEN 16
#define MAX_FILENAME_LEN 64
#define NAME_LEN 16           /* the calibration file starts with its name */
#define PACKET_LEN 26         /* file data sent by the sled in one message */
#define CALIBRATION_LEN 2048

typedef void (*state_func)(int state);
typedef void (*status_func)(const char *msg);

/* the sled */
static const int sled_major = 2, sled_minor = 14;
static const char sled_firmware_date[] = "2008-03-14 10:22";
static unsigned char sled_calibration[CALIBRATION_LEN];

/* the driver */
static int state = CLOSED;
static state_func state_handler;
static status_func status_handler;
static int timeout_secs, download_req, resume, decradle;
static int version_read, major, minor;
static char firmware_date[MAX_FIRMWARE_DATE_LEN];
static unsigned char received_data[CALIBRATION_LEN];
static char download_name[MAX_FILENAME_LEN];
static int received, size;

static void status(const char *msg)
{
	char buf[64];
	snprintf(buf, sizeof buf, "%s", msg);
	if (status_handler) status_handler(buf);
}

static void set_state(int s)
{
	if (s == state) return;
	state = s;
	if (state_handler) state_handler(s);
}

/* OPEN, or one of the *_ENABLED states (the odd ones from FP_ENABLED on) */
static int is_open(void)
{
	return state == OPEN || (state >= FP_ENABLED && state % 2 == 1);
}

int BSCR_AddStateChangeHandler(state_func f) { state_handler = f; return S_SUCCESS; }
int BSCR_AddStatusMessageHandler(status_func f) { status_handler = f; return S_SUCCESS; }

int BSCR_Open(int fVersion, int fDownload, int dwTimeoutSecs)
{
	if (state != CLOSED && state != INVALID) return S_SUCCESS;
	timeout_secs = dwTimeoutSecs;
	set_state(OPENING);
	status("Powering on BSCR.");
	set_state(POWERED_ON);
	set_state(OPEN);
	if (fVersion) {
		set_state(VERSION_IN_PROGRESS);
		major = sled_major;
		minor = sled_minor;
		memcpy(firmware_date, sled_firmware_date, MAX_FIRMWARE_DATE_LEN);
		version_read = 1;
		status("Version received.");
		set_state(OPEN);
	}
	if (fDownload) status("DOWNLOAD_START");
	return S_SUCCESS;
}

int BSCR_Close(void)
{
	set_state(CLOSED);
	return S_SUCCESS;
}

int BSCR_Enable(int peripheral)
{
	if (!is_open()) return E_NOT_READY;
	if (peripheral < FP_READER || peripheral > SC_READER_CYPRESS) return E_FAILED;
	set_state(FP_OPENING + 2 * (peripheral - FP_READER));
	set_state(FP_ENABLED + 2 * (peripheral - FP_READER));
	return S_SUCCESS;
}

int BSCR_Disable(void)
{
	if (!is_open()) return E_NOT_READY;
	set_state(OPEN);
	return S_SUCCESS;
}

int BSCR_GetState(void)
{
	return state;
}

int BSCR_GetVersionInfo(int *pMajor, int *pMinor, char *pFirmwareDate)
{
	if (!version_read) return E_NOT_READY;
	*pMajor = major;
	*pMinor = minor;
	memcpy(pFirmwareDate, firmware_date, MAX_FIRMWARE_DATE_LEN);
	return S_SUCCESS;
}

/* The sled sends its calibration file in packets; the file's first bytes name it. */
int BSCR_DownloadFile(void)
{
	int i, n;

	if (!is_open()) return E_NOT_READY;
	/* the sled's file: its name, then its calibration data */
	memcpy(sled_calibration, "TCS2C-EIM-000417", NAME_LEN);
	for (i = NAME_LEN; i < CALIBRATION_LEN; i++) sled_calibration[i] = (unsigned char)(i * 7);

	download_name[0] = '\0';
	received = 0;
	size = CALIBRATION_LEN;
	set_state(DOWNLOAD_IN_PROGRESS);
	status("Downloading calibration file.");
	while (received < size) {
		n = size - received < PACKET_LEN ? size - received : PACKET_LEN;
		memcpy(received_data + received, sled_calibration + received, n);
		received += n;
		if (download_name[0] == '\0' && received >= NAME_LEN)
			snprintf(download_name, MAX_FILENAME_LEN, "\\UPEK\\EIM\\%.*s.bin", NAME_LEN, (char *)received_data);
	}
	status("Calibration file received.");
	set_state(OPEN);
	return S_SUCCESS;
}

int BSCR_GetDownloadInfo(char *pFilename, int *pReceived, int *pSize)
{
	strncpy(pFilename, download_name, MAX_FILENAME_LEN);
	*pReceived = received;
	*pSize = size;
	return S_SUCCESS;
}

int BSCR_SetAutoRecover(int fResume, int fDecradle)
{
	resume = fResume;
	decradle = fDecradle;
	return S_SUCCESS;
}

int BSCR_SetTimeout(int dwTimeoutSecs) { timeout_secs = dwTimeoutSecs; return S_SUCCESS; }
int BSCR_GetTimeout(void) { return timeout_secs; }
int BSCR_SetDownloadReq(int fReq) { download_req = fReq; return S_SUCCESS; }
int BSCR_GetDownloadReq(void) { return download_req; }
