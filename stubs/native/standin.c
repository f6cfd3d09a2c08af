/*
 * Stand-in for the Windows and product DLLs that the code calls through DllImport. Each
 * assembly's .config maps those DLLs to this library with a Mono dllmap. Strings arrive in
 * UTF-8, as Mono marshals CharSet.Auto here.
 */
#include <sys/statvfs.h>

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
