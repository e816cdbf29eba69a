/* Stand-in for the native UpdateProcess64 module: Start tells which update process it starts. */
#include <stdio.h>

void Start(const char *moduleToLoad)
{
    printf("UpdateProcess64: starting %s\n", moduleToLoad);
    fflush(stdout);
}
