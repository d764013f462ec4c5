/* Stand-in for the Windows host's kernel32 functions that CommunicationServer.Protocols imports,
   built with gcc as libkernel32.so: libraries through dlopen, dlsym and dlclose, the drive and its
   free space through statvfs. Strings arrive as Mono marshals them here, in UTF-8. */
#include <dlfcn.h>
#include <string.h>
#include <sys/statvfs.h>

void *LoadLibraryW(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW | RTLD_LOCAL);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}

/* The one drive, the root, as a list ended by two nulls; returns its length without the last null. */
unsigned int GetLogicalDriveStrings(unsigned int bufferLength, char *buffer)
{
    static const char drives[] = "/\0";

    if (bufferLength < sizeof drives)
        return sizeof drives;
    memcpy(buffer, drives, sizeof drives);
    return sizeof drives - 1;
}

int GetDiskFreeSpace(const char *rootPathName, unsigned int *sectorsPerCluster, unsigned int *bytesPerSector,
                     unsigned int *numberOfFreeClusters, unsigned int *totalNumberOfClusters)
{
    struct statvfs fileSystem;

    if (statvfs(rootPathName, &fileSystem) != 0)
        return 0;
    *sectorsPerCluster = 1;
    *bytesPerSector = (unsigned int)fileSystem.f_frsize;
    *numberOfFreeClusters = (unsigned int)fileSystem.f_bavail;
    *totalNumberOfClusters = (unsigned int)fileSystem.f_blocks;
    return 1;
}
