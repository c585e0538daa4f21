/* Stand-in for Windows' kernel32.dll GetDiskFreeSpaceEx, over statvfs. Mono maps it here through the
   dllmap in SBService.exe.config. Returns nonzero on success, 0 on failure, as Windows does. */
#include <sys/statvfs.h>

int GetDiskFreeSpaceEx(const char *lpDirectoryName, unsigned long long *lpFreeBytesAvailable,
                       unsigned long long *lpTotalNumberOfBytes, unsigned long long *lpTotalNumberOfFreeBytes)
{
    struct statvfs st;
    if (statvfs(lpDirectoryName, &st) != 0)
        return 0;
    *lpFreeBytesAvailable = (unsigned long long)st.f_bavail * st.f_frsize;
    *lpTotalNumberOfBytes = (unsigned long long)st.f_blocks * st.f_frsize;
    *lpTotalNumberOfFreeBytes = (unsigned long long)st.f_bfree * st.f_frsize;
    return 1;
}
