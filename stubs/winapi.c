/*
 * Stand-in for the Windows APIs that CytezaUsbEnumerator calls (setupapi.dll, hid.dll and
 * kernel32), for running the library under Mono on Linux. It is not Windows' code: it is built
 * as libsetupapi.so, with libhid.so and libkernel32.so linked to it, and Mono loads it for those
 * DllImports.
 *
 * - GetPrivateProfileStringW reads INI/INF files (8-bit text) for real.
 * - The USB HID devices "attached" are read from the file that CYTEZA_USB_DEVICES names, one
 *   device a line: vendor id, product id, version number, device path (numbers in C notation,
 *   e.g. 0x135e 0x0023 0x0100 \\?\hid#vid_135e&pid_0023#1). The device information set
 *   functions, CreateFile and HidD_GetAttributes answer from that list.
 * - Errors are reported through errno, which Mono hands out as Marshal.GetLastWin32Error().
 * - Strings are the ANSI (UTF-8) variants that Mono's CharSet.Auto passes, but for
 *   GetPrivateProfileStringW, whose strings are UTF-16.
 */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND		2
#define ERROR_INVALID_HANDLE		6
#define ERROR_INSUFFICIENT_BUFFER	122
#define ERROR_NO_MORE_ITEMS			259
#define ERROR_INVALID_USER_BUFFER	1784

#define MAX_DEVICES		255
#define MAX_SETS		16
#define HANDLE_BASE		0x7E000000	/* file handles: far above any descriptor Mono might close */

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;

struct device { unsigned vid, pid, version; char path[256]; };
struct device_set { int used, count; struct device devices[MAX_DEVICES]; };

static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static struct device_set sets[MAX_SETS];

static int fail(int error)
{
	errno = error;
	return 0;
}

/* Reads the device list; returns the number of devices. */
static int load_devices(struct device *devices)
{
	const char *name = getenv("CYTEZA_USB_DEVICES");
	FILE *f = name ? fopen(name, "r") : NULL;
	char line[512];
	int n = 0;
	if (!f) return 0;
	while (n < MAX_DEVICES && fgets(line, sizeof line, f))
	{
		struct device *d = &devices[n];
		if (sscanf(line, "%i %i %i %255s", &d->vid, &d->pid, &d->version, d->path) == 4) n++;
	}
	fclose(f);
	return n;
}

static struct device_set *find_set(intptr_t handle)
{
	if (handle < 1 || handle > MAX_SETS || !sets[handle - 1].used) return NULL;
	return &sets[handle - 1];
}

/* setupapi.dll */

intptr_t SetupDiGetClassDevsA(const GUID *guid, const char *enumerator, void *parent, uint32_t flags)
{
	for (int i = 0; i < MAX_SETS; i++)
	{
		if (!sets[i].used)
		{
			sets[i].used = 1;
			sets[i].count = load_devices(sets[i].devices);
			return i + 1;
		}
	}
	errno = ENOMEM;
	return -1;
}

int SetupDiDestroyDeviceInfoList(intptr_t handle)
{
	struct device_set *set = find_set(handle);
	if (!set) return fail(ERROR_INVALID_HANDLE);
	set->used = 0;
	return 1;
}

int SetupDiEnumDeviceInfo(intptr_t handle, uint32_t index, SP_DEVINFO_DATA *data)
{
	struct device_set *set = find_set(handle);
	if (!set) return fail(ERROR_INVALID_HANDLE);
	if (index >= (uint32_t)set->count) return fail(ERROR_NO_MORE_ITEMS);
	data->ClassGuid = hid_guid;
	data->DevInst = index;
	return 1;
}

/* Every listed device has one HID interface, member 0. */
int SetupDiEnumDeviceInterfaces(intptr_t handle, SP_DEVINFO_DATA *devinfo, const GUID *guid, uint32_t member,
	SP_DEVICE_INTERFACE_DATA *data)
{
	struct device_set *set = find_set(handle);
	if (!set) return fail(ERROR_INVALID_HANDLE);
	if (member != 0 || memcmp(guid, &hid_guid, sizeof hid_guid) != 0 || devinfo->DevInst >= (uint32_t)set->count)
		return fail(ERROR_NO_MORE_ITEMS);
	data->InterfaceClassGuid = hid_guid;
	data->Flags = 1;	/* SPINT_ACTIVE */
	data->Reserved = devinfo->DevInst + 1;
	return 1;
}

/* The detail data is a 4-byte cbSize followed by the NUL-terminated device path. As on Windows,
   cbSize must be the size of the ANSI structure: 8 in a 64-bit process, 5 in a 32-bit one. */
int SetupDiGetDeviceInterfaceDetailA(intptr_t handle, SP_DEVICE_INTERFACE_DATA *data, char *detail, uint32_t size,
	uint32_t *required, void *devinfo)
{
	struct device_set *set = find_set(handle);
	if (!set || data->Reserved < 1 || data->Reserved > (uintptr_t)set->count) return fail(ERROR_INVALID_HANDLE);
	const char *path = set->devices[data->Reserved - 1].path;
	uint32_t need = 4 + (uint32_t)strlen(path) + 1;
	if (required) *required = need;
	if (!detail || size < need) return fail(ERROR_INSUFFICIENT_BUFFER);
	if (*(uint32_t *)detail != (sizeof(void *) == 8 ? 8 : 5)) return fail(ERROR_INVALID_USER_BUFFER);
	strcpy(detail + 4, path);
	return 1;
}

/* hid.dll */

void HidD_GetHidGuid(GUID *guid)
{
	*guid = hid_guid;
}

int HidD_GetAttributes(intptr_t handle, HIDD_ATTRIBUTES *attributes)
{
	struct device devices[MAX_DEVICES];
	int count = load_devices(devices);
	intptr_t index = handle - HANDLE_BASE;
	if (index < 0 || index >= count) return fail(ERROR_INVALID_HANDLE);
	attributes->VendorID = (uint16_t)devices[index].vid;
	attributes->ProductID = (uint16_t)devices[index].pid;
	attributes->VersionNumber = (uint16_t)devices[index].version;
	return 1;
}

/* kernel32 */

/* Opens a listed device by its path; the handle stands for its place in the list. */
intptr_t CreateFileA(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
	uint32_t flags, void *template_file)
{
	struct device devices[MAX_DEVICES];
	int count = load_devices(devices);
	for (int i = 0; i < count; i++)
		if (strcasecmp(devices[i].path, name) == 0) return HANDLE_BASE + i;
	errno = ERROR_FILE_NOT_FOUND;
	return -1;
}

/* The stand-in's user locale: English (United States). */
uint32_t GetUserDefaultLCID(void)
{
	return 0x0409;
}

static void narrow(const uint16_t *wide, char *out, size_t size)
{
	size_t i = 0;
	for (; wide && wide[i] && i + 1 < size; i++) out[i] = wide[i] < 0x80 ? (char)wide[i] : '?';
	out[i] = '\0';
}

static char *trim(char *s)
{
	char *end = s + strlen(s);
	while (isspace((unsigned char)*s)) s++;
	while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
	return s;
}

/* Finds key in [section] of the file (names compare without case); the value is trimmed and loses
   one pair of surrounding double quotes. Returns 1 when found, with the value in value. */
static int read_profile(const char *file, const char *section, const char *key, char *value, size_t size)
{
	char path[4096], line[4096];
	int in_section = 0, found = 0;
	FILE *f = fopen(file, "r");
	if (!f)
	{
		/* as Mono's MONO_IOMAP does: a path not found as it is is tried with '/' for '\\' */
		snprintf(path, sizeof path, "%s", file);
		for (char *p = path; *p; p++) if (*p == '\\') *p = '/';
		if (!(f = fopen(path, "r"))) return 0;
	}
	while (!found && fgets(line, sizeof line, f))
	{
		char *s = trim(line), *eq;
		if (*s == '[')
		{
			char *close = strchr(s, ']');
			if (close) *close = '\0';
			in_section = strcasecmp(trim(s + 1), section) == 0;
		}
		else if (in_section && *s != ';' && (eq = strchr(s, '=')) != NULL)
		{
			*eq = '\0';
			if (strcasecmp(trim(s), key) == 0)
			{
				char *v = trim(eq + 1);
				size_t n = strlen(v);
				if (n >= 2 && v[0] == '"' && v[n - 1] == '"') { v[n - 1] = '\0'; v++; }
				snprintf(value, size, "%s", v);
				found = 1;
			}
		}
	}
	fclose(f);
	return found;
}

uint32_t GetPrivateProfileStringW(const uint16_t *app, const uint16_t *key, const uint16_t *def, uint16_t *out,
	uint32_t size, const uint16_t *file)
{
	char section[256], name[256], path[4096], value[4096];
	uint32_t n = 0;
	if (!out || size == 0) return 0;
	narrow(app, section, sizeof section);
	narrow(key, name, sizeof name);
	narrow(file, path, sizeof path);
	if (!read_profile(path, section, name, value, sizeof value))
	{
		narrow(def, value, sizeof value);
		char *t = trim(value);
		memmove(value, t, strlen(t) + 1);
	}
	for (; value[n] && n + 1 < size; n++) out[n] = (unsigned char)value[n];
	out[n] = 0;
	return n;
}
