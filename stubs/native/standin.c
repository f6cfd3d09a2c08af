/*
 * Stand-in for the Windows and product DLLs that the code calls through DllImport. Each
 * assembly's .config maps those DLLs to this library with a Mono dllmap. Strings arrive in
 * UTF-8, as Mono marshals CharSet.Auto here.
 */
#include <stdint.h>
#include <string.h>
#include <sys/statvfs.h>
#include <sys/utsname.h>
#include <stddef.h>
#include <stdio.h>
#include <strings.h>
#include <unistd.h>

/* kernel32: the free and total bytes of the file system that holds the path. */
int GetDiskFreeSpaceEx(const char *directory, unsigned long long *freeBytesAvailable,
		unsigned long long *totalNumberOfBytes, unsigned long long *totalNumberOfFreeBytes)
{
	struct statvfs fs;

	if (statvfs(directory, &fs) != 0)
		return 0;
	*freeBytesAvailable = (unsigned long long)fs.f_bavail * fs.f_frsize;
	*totalNumberOfBytes = (unsigned long long)fs.f_blocks * fs.f_frsize;
	*totalNumberOfFreeBytes = (unsigned long long)fs.f_bfree * fs.f_frsize;
	return 1;
}

typedef struct {
	uint16_t wProcessorArchitecture;
	uint16_t wReserved;
	uint32_t dwPageSize;
	void *lpMinimumApplicationAddress;
	void *lpMaximumApplicationAddress;
	uintptr_t dwActiveProcessorMask;
	uint32_t dwNumberOfProcessors;
	uint32_t dwProcessorType;
	uint32_t dwAllocationGranularity;
	uint16_t wProcessorLevel;
	uint16_t wProcessorRevision;
} SYSTEM_INFO;

/* kernel32: the machine's processor architecture (0 x86, 9 x64, 0xFFFF other) and sizes. */
void GetNativeSystemInfo(SYSTEM_INFO *info)
{
	struct utsname name;
	long processors = sysconf(_SC_NPROCESSORS_ONLN);

	memset(info, 0, sizeof *info);
	uname(&name);
	if (strcmp(name.machine, "x86_64") == 0)
		info->wProcessorArchitecture = 9;
	else if (name.machine[0] == 'i' && strcmp(name.machine + 2, "86") == 0)
		info->wProcessorArchitecture = 0;
	else
		info->wProcessorArchitecture = 0xFFFF;
	info->dwPageSize = (uint32_t)sysconf(_SC_PAGESIZE);
	info->dwAllocationGranularity = 65536;
	info->dwNumberOfProcessors = (uint32_t)processors;
	info->dwActiveProcessorMask = processors >= 64 ? ~(uintptr_t)0 : ((uintptr_t)1 << processors) - 1;
}

void GetSystemInfo(SYSTEM_INFO *info)
{
	GetNativeSystemInfo(info);
}

/*
 * user32, for a second instance that looks for the first one's window. The X display keeps no
 * Win32 window list to search, so no window is ever found: the caller reports that the running
 * instance is in another session.
 */
void *FindWindow(const char *className, const char *windowName)
{
	return NULL;
}

int IsIconic(void *window)
{
	return 0;
}

int OpenIcon(void *window)
{
	return 0;
}

int SetForegroundWindow(void *window)
{
	return 0;
}

/*
 * kernel32: a key of an INI file section, or the default, into the buffer (UTF-8 here), at most
 * size - 1 bytes of it; the length written.
 */
unsigned int GetPrivateProfileString(const char *section, const char *key, const char *defaultValue,
		char *buffer, unsigned int size, const char *fileName)
{
	char line[4096], current[256] = "";
	const char *value = defaultValue ? defaultValue : "";
	char found[4096];
	FILE *f = fopen(fileName, "r");

	while (f && fgets(line, sizeof line, f)) {
		char *start = line, *end;
		line[strcspn(line, "\r\n")] = 0;
		while (*start == ' ' || *start == '\t')
			start++;
		if (*start == '[' && (end = strchr(start, ']'))) {
			*end = 0;
			snprintf(current, sizeof current, "%s", start + 1);
		} else if ((end = strchr(start, '=')) && strcasecmp(current, section) == 0) {
			char *name_end = end;
			while (name_end > start && (name_end[-1] == ' ' || name_end[-1] == '\t'))
				name_end--;
			*name_end = 0;
			if (strcasecmp(start, key) == 0) {
				char *v = end + 1;
				while (*v == ' ' || *v == '\t')
					v++;
				snprintf(found, sizeof found, "%s", v);
				value = found;
				break;
			}
		}
	}
	if (f)
		fclose(f);
	if (size == 0)
		return 0;
	snprintf(buffer, size, "%s", value);
	return (unsigned int)strlen(buffer);
}
