/*
 * Stand-in for tci.dll, UPEK's TouchChip library, and the TCS2C sensor behind it.
 * There is no sensor on this machine: this file plays one, with the return codes
 * of the FingerPrint header (src/BSCR.cs). The algorithm-ID check of STAuthentify
 * is a licence check and stays in force: it refuses every ID.
 *
 * It also lists its one reader, tells its revision and draws entropy from the
 * system's random source.
 *
 * The TEST_ functions are for tests only: they accept authentication, take the
 * sensor away or bring it back, and lay a finger on the sensor or take it off.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum {
	STERR_OK = 0, STERR_NOTAUTHORIZED = -1, STERR_ERROR = -2, STERR_NODEVICE = -3,
	STERR_BADPARAMETER = -5, STERR_BUFFER_TOO_SMALL = -20,
	STERR_BAD_DEVICE = -23, STERR_NO_FINGER = -25
};

#define SENSOR_VERSION 7      /* TCS2C */
#define SENSOR_WIDTH 208      /* MAX_WINDOW_SIZE.XMAX.TCS2C */
#define SENSOR_HEIGHT 288     /* MAX_WINDOW_SIZE.YMAX.TCS2C */
#define MAX_NUM_READERS 5
#define MAX_DEVICE_STR_LEN 50
#define TCI_REVISION_LEN 16
#define ENTROPY_LEN 32

static const char tci_revision[] = "1.0";
static const char tci_description[] = "TouchChip TCI stand-in";

struct sensor_descr {
	unsigned char SensorVersion;
	unsigned short ImageWidth;
	unsigned short ImageHeight;
};

struct reader_list_entry {
	int BUSID;
	char ManufactureString[MAX_DEVICE_STR_LEN];
	char DeviceString[MAX_DEVICE_STR_LEN];
	char FriendlyNameString[MAX_DEVICE_STR_LEN];
};

struct reader_list {
	int totalReadersFound;
	struct reader_list_entry reader_entry[MAX_NUM_READERS];
};

static int absent, accept_authentication;
static int initialized, authorized, opened;
static unsigned char *finger;

int STListReaders(struct reader_list *list)
{
	memset(list, 0, sizeof *list);
	if (absent) return STERR_OK;
	list->totalReadersFound = 1;
	strcpy(list->reader_entry[0].ManufactureString, "UPEK");
	strcpy(list->reader_entry[0].DeviceString, "TCS2C");
	strcpy(list->reader_entry[0].FriendlyNameString, "TouchChip TCS2C");
	return STERR_OK;
}

int STGetTCIRevision(char *revision, char *description, int descBufSize)
{
	if (descBufSize < (int)sizeof tci_description) return STERR_BUFFER_TOO_SMALL;
	memset(revision, 0, TCI_REVISION_LEN);
	strcpy(revision, tci_revision);
	strcpy(description, tci_description);
	return STERR_OK;
}

int STGetEntropy(unsigned char *entropy, int *size)
{
	FILE *random;
	size_t got;

	if (!initialized) return STERR_NODEVICE;
	if (*size < ENTROPY_LEN) {
		*size = ENTROPY_LEN;
		return STERR_BUFFER_TOO_SMALL;
	}
	random = fopen("/dev/urandom", "rb");
	if (!random) return STERR_ERROR;
	got = fread(entropy, 1, ENTROPY_LEN, random);
	fclose(random);
	if (got != ENTROPY_LEN) return STERR_ERROR;
	*size = ENTROPY_LEN;
	return STERR_OK;
}

int STInitialize(void *fingerPresent, void *fingerLeft)
{
	if (absent) return STERR_NODEVICE;
	initialized = 1;
	return STERR_OK;
}

int STAuthentify(const unsigned char *algoId, const char *passPhrase)
{
	if (!initialized) return STERR_NODEVICE;
	if (!accept_authentication) return STERR_NOTAUTHORIZED;
	authorized = 1;
	return STERR_OK;
}

int STOpen(struct sensor_descr *info)
{
	if (!authorized) return STERR_NOTAUTHORIZED;
	info->SensorVersion = SENSOR_VERSION;
	info->ImageWidth = SENSOR_WIDTH;
	info->ImageHeight = SENSOR_HEIGHT;
	opened = 1;
	return STERR_OK;
}

int STSetWindow(int x0, int y0, int x, int y, int deltaX, int deltaY)
{
	if (!opened || x0 < 0 || y0 < 0 || x < 1 || y < 1 || deltaX < 1 || deltaY < 1
	    || x0 + x > SENSOR_WIDTH || y0 + y > SENSOR_HEIGHT)
		return STERR_BADPARAMETER;
	return STERR_OK;
}

int STGrabBestSett(unsigned char *imgBuf, unsigned int bufSize)
{
	if (!opened) return STERR_BAD_DEVICE;
	if (bufSize < SENSOR_WIDTH * SENSOR_HEIGHT) return STERR_BUFFER_TOO_SMALL;
	if (!finger) return STERR_NO_FINGER;
	memcpy(imgBuf, finger, SENSOR_WIDTH * SENSOR_HEIGHT);
	return STERR_OK;
}

int STClose(void)
{
	opened = 0;
	authorized = 0;
	return STERR_OK;
}

int STTerminate(void)
{
	STClose();
	initialized = 0;
	return STERR_OK;
}

void TEST_AcceptAuthentication(int accept)
{
	accept_authentication = accept;
}

void TEST_SetSensorPresent(int present)
{
	absent = !present;
}

/* image: SENSOR_WIDTH * SENSOR_HEIGHT grey bytes, or NULL to take the finger off */
void TEST_LayFinger(const unsigned char *image)
{
	free(finger);
	finger = NULL;
	if (image) {
		finger = malloc(SENSOR_WIDTH * SENSOR_HEIGHT);
		memcpy(finger, image, SENSOR_WIDTH * SENSOR_HEIGHT);
	}
}
