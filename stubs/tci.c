/*
 * Stand-in for tci.dll, UPEK's TouchChip library, and the TCS2C sensor behind it.
 * There is no sensor on this machine: this file plays one, with the return codes
 * of the FingerPrint header (src/BSCR.cs). The algorithm-ID check of STAuthentify
 * is a licence check and stays in force: it refuses every ID.
 *
 * The TEST_ functions are for tests only: they accept authentication, take the
 * sensor away or bring it back, and lay a finger on the sensor or take it off.
 */
#include <stdlib.h>
#include <string.h>

enum {
	STERR_OK = 0, STERR_NOTAUTHORIZED = -1, STERR_NODEVICE = -3,
	STERR_BADPARAMETER = -5, STERR_BUFFER_TOO_SMALL = -20,
	STERR_BAD_DEVICE = -23, STERR_NO_FINGER = -25
};

#define SENSOR_VERSION 7      /* TCS2C */
#define SENSOR_WIDTH 208      /* MAX_WINDOW_SIZE.XMAX.TCS2C */
#define SENSOR_HEIGHT 288     /* MAX_WINDOW_SIZE.YMAX.TCS2C */

struct sensor_descr {
	unsigned char SensorVersion;
	unsigned short ImageWidth;
	unsigned short ImageHeight;
};

static int absent, accept_authentication;
static int initialized, authorized, opened;
static unsigned char *finger;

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
