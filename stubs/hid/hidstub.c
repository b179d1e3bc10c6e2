/*
 * Stand-in for the touch controller on USB: a plain replacement for the Windows HID calls that
 * SerialCommunication.USBCon imports (setupapi.dll, hid.dll, kernel32.dll), so that GetVersion,
 * GetMap and the service tool run on a machine with no controller. It is not the controller:
 * it answers each request by the report layouts that GetVersion.cs and GetMap.cs write and read.
 * Mono loads it through SerialCommunication.dll.config.
 *
 * Environment, read when it is needed:
 *   HIDSTUB_DEVICES  VID:PID pairs in hex, comma separated (default 04DD:98CA; empty or "none":
 *                    no device)
 *   HIDSTUB_AFE      the three AFE sense-line counts (default 40,30,32); Y lines are the first,
 *                    X lines the other two together
 *   HIDSTUB_OPEN     lines that read 0, e.g. X0,X1,Y7
 *   HIDSTUB_SHORT    lines that read far above ThreshShort, e.g. X40
 *   HIDSTUB_DUMPSTOP the number of reports after which a DC dump stops answering (default: none)
 * Build: gcc -shared -fPIC -o libhidstub.so hidstub.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define REPORT 64
#define MAXDEV 16
#define MAXREP 4096

typedef int BOOL;
typedef struct { int Size; unsigned short VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct { int cbSize; unsigned char guid[16]; int Flags; void *Reserved; } IFDATA;

static unsigned short vids[MAXDEV], pids[MAXDEV];
static int devcount;
static unsigned char replies[MAXREP][REPORT];
static int head, tail;
static int swapped; /* toggled by every scan start: Sense and Drive change places */

static void list_devices(void)
{
	const char *env = getenv("HIDSTUB_DEVICES");
	unsigned int v, p;
	int n;
	devcount = 0;
	if (env == NULL)
		env = "04DD:98CA";
	while (devcount < MAXDEV && sscanf(env, " %x:%x%n", &v, &p, &n) == 2) {
		vids[devcount] = v;
		pids[devcount++] = p;
		env += n;
		if (*env == ',')
			env++;
	}
}

static int afe(int i)
{
	int c[3] = {40, 30, 32};
	const char *env = getenv("HIDSTUB_AFE");
	if (env != NULL)
		sscanf(env, "%d,%d,%d", &c[0], &c[1], &c[2]);
	return c[i];
}

/* Whether the variable lists this line, as "X12" or "Y3". */
static int listed(const char *var, char axis, int line)
{
	const char *env = getenv(var);
	char name[16];
	size_t len;
	snprintf(name, sizeof name, "%c%d", axis, line);
	len = strlen(name);
	for (; env != NULL && *env; env = strchr(env, ',') ? strchr(env, ',') + 1 : "") {
		if (strncmp(env, name, len) == 0 && (env[len] == ',' || env[len] == '\0'))
			return 1;
	}
	return 0;
}

static short value(int x, int y)
{
	if (listed("HIDSTUB_SHORT", 'X', x) || listed("HIDSTUB_SHORT", 'Y', y))
		return 200;
	if (listed("HIDSTUB_OPEN", 'X', x) || listed("HIDSTUB_OPEN", 'Y', y))
		return 0;
	return 20 + (x + y) % 5;
}

static unsigned char *reply(void)
{
	unsigned char *r = replies[tail];
	tail = (tail + 1) % MAXREP;
	memset(r, 0, REPORT);
	return r;
}

static void put32(unsigned char *p, unsigned int v)
{
	p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24;
}

/* The scan's axes: X lines (AFE 1 and 2) or Y lines (AFE 0) as Sense, the other as Drive. */
static void axes(int *sense, int *drive)
{
	int xs = afe(1) + afe(2), ys = afe(0);
	*sense = swapped ? ys : xs;
	*drive = swapped ? xs : ys;
}

/* The DC dump: Drive x Sense values in sense-major order, 26 to a report from offset 8. */
static void dump(void)
{
	const char *stop = getenv("HIDSTUB_DUMPSTOP");
	int sense, drive, count, i, k;
	axes(&sense, &drive);
	count = sense * drive;
	if (stop != NULL && atoi(stop) * 26 < count)
		count = atoi(stop) * 26;
	for (i = 0; i < count; i += 26) {
		unsigned char *r = reply();
		int n = count - i < 26 ? count - i : 26;
		r[0] = 0x05; r[1] = 0x01; r[3] = 0x48; r[4] = 0x00;
		r[5] = n * 2 + 4;
		put32(r + 7, 8 + i);
		for (k = 0; k < n; k++) {
			int s = (i + k) % sense, d = (i + k) / sense;
			short v = swapped ? value(d, s) : value(s, d);
			r[11 + k * 2] = v & 0xFF;
			r[12 + k * 2] = (v >> 8) & 0xFF;
		}
	}
}

static void request(const unsigned char *q)
{
	unsigned char *r;
	if (q[0] == 0x05) { /* M3 version */
		r = reply();
		r[0] = 0x06; r[1] = q[1]; r[2] = q[2]; r[3] = 0x01; r[4] = 0x01;
		r[5] = 0x02; r[6] = 0x10; r[7] = 'A';
	} else if (q[0] == 0x06 && q[1] == 0x00 && q[3] == 0x08) { /* group request */
		if (q[4] == 0x48) {
			dump();
			return;
		}
		r = reply();
		r[0] = 0x05; r[1] = 0x01; r[3] = q[4]; r[4] = 0x00;
		if (q[4] == 0xE0) { /* DBE version: ARM1, ARM2, H/W, parameter, LPC */
			static const unsigned char v[] = {0x2C, 0x01, 0, 0, 0x2D, 0x01, 0, 0, 12, 0, 0, 0,
				0x78, 0x56, 0x34, 0x12, 3, 2, 1};
			memcpy(r + 7, v, sizeof v);
		} else if (q[4] == 0xF5) { /* ARM software version */
			put32(r + 7, 2024);
		} else if (q[4] == 0xF3) {
			put32(r + 7, 5);
		} else if (q[4] == 0x47) { /* scan control */
			int sense, drive;
			if (q[8] == 0x01)
				swapped = !swapped;
			axes(&sense, &drive);
			r[7] = q[8]; r[8] = 0x01;
			r[13] = sense;
			r[14] = drive;
		}
	} else if (q[0] == 0x06 && q[1] == 0x03) { /* register read; 0 is a good calibration status */
		r = reply();
		r[0] = 0x05; r[1] = 0x03; r[3] = q[3]; r[4] = q[4];
		r[5] = q[3] == 0x08 ? afe(0) : q[3] == 0x28 ? afe(1) : q[3] == 0x30 ? afe(2) : 0;
	}
	/* register writes, ForceCalibOn and the LPC config get no reply */
}

void HidD_GetHidGuid(unsigned char *guid)
{
	memset(guid, 0x11, 16);
}

void *SetupDiGetClassDevs(void *guid, const char *enumerator, void *hwnd, int flags)
{
	list_devices();
	return (void *)1;
}

BOOL SetupDiEnumDeviceInterfaces(void *set, void *info, void *guid, int index, IFDATA *data)
{
	if (index >= devcount)
		return 0;
	data->Reserved = (void *)(long)index;
	return 1;
}

BOOL SetupDiGetDeviceInterfaceDetail(void *set, IFDATA *data, char *detail, int size, int *required, void *info)
{
	snprintf(detail + 4, size - 4, "\\\\?\\hid#standin#%ld", (long)data->Reserved);
	return 1;
}

BOOL SetupDiDestroyDeviceInfoList(void *set)
{
	return 1;
}

/* A handle is the device's index plus one. */
void *CreateFile(const char *path, unsigned int access, int share, void *sec, int disp, int flags, void *tmpl)
{
	const char *hash = strrchr(path, '#');
	long index = hash ? atol(hash + 1) : -1;
	if (index < 0 || index >= devcount)
		return (void *)-1;
	if (access != 0)
		head = tail;
	return (void *)(index + 1);
}

BOOL HidD_GetAttributes(void *handle, HIDD_ATTRIBUTES *attr)
{
	long index = (long)handle - 1;
	attr->VendorID = vids[index];
	attr->ProductID = pids[index];
	attr->VersionNumber = 0x0100;
	return 1;
}

BOOL HidD_GetPreparsedData(void *handle, void **data)
{
	*data = handle;
	return 1;
}

BOOL HidD_FreePreparsedData(void *data)
{
	return 1;
}

int HidP_GetCaps(void *data, unsigned short *caps)
{
	memset(caps, 0, 64);
	caps[2] = REPORT; /* InputReportByteLength */
	caps[3] = REPORT; /* OutputReportByteLength */
	return 0x00110000;
}

BOOL WriteFile(void *handle, const unsigned char *buf, unsigned int n, unsigned int *written, void *ov)
{
	request(buf);
	*written = n;
	return 1;
}

/* Fails at once when no reply is waiting, where the device would wait. */
BOOL ReadFile(void *handle, unsigned char *buf, unsigned int n, unsigned int *read, void *ov)
{
	if (head == tail) {
		*read = 0;
		return 0;
	}
	memcpy(buf, replies[head], n < REPORT ? n : REPORT);
	head = (head + 1) % MAXREP;
	*read = n;
	return 1;
}

BOOL CloseHandle(void *handle)
{
	return 1;
}
