/* Stand-in for kernel32's GetFileInformationByHandle on Linux, where a .NET file handle is a file
 * descriptor: the volume serial number comes from fstat's st_dev and the file index from st_ino.
 * Built with gcc to kernel32.dll.so, which .NET loads for DllImport("kernel32.dll"). */
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { uint32_t low, high; } FILETIME;

typedef struct {
    uint32_t dwFileAttributes;
    FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
    uint32_t dwVolumeSerialNumber, nFileSizeHigh, nFileSizeLow, nNumberOfLinks, nFileIndexHigh, nFileIndexLow;
} BY_HANDLE_FILE_INFORMATION;

int GetFileInformationByHandle(intptr_t handle, BY_HANDLE_FILE_INFORMATION *info)
{
    struct stat st;
    if (fstat((int)handle, &st) != 0)
        return 0;
    memset(info, 0, sizeof *info);
    info->dwVolumeSerialNumber = (uint32_t)st.st_dev;
    info->nFileIndexHigh = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->nFileIndexLow = (uint32_t)st.st_ino;
    return 1;
}
