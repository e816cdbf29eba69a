/* Stand-in for Windows' kernel32.dll: LoadLibrary loads a native library with dlopen. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *fileName)
{
    char *path = strdup(fileName);
    void *handle;
    for (char *c = path; *c; c++)
    {
        if ('\\' == *c)
        {
            *c = '/';
        }
    }
    handle = dlopen(path, RTLD_NOW);
    free(path);
    return handle;
}
