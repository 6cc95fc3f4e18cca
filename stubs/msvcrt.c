/* Stand-in for the three functions that Module1 imports from msvcrt.dll, which Linux lacks:
   new, delete and strcpy_s. Built by src/QualaBex.csproj with gcc, mapped by QualaBex.dll.config. */
#include <errno.h>
#include <stdlib.h>
#include <string.h>

void *new(unsigned int size)
{
    return malloc(size);
}

void delete(void *ptr)
{
    free(ptr);
}

/* Copies source with its terminator when it fits in destinationSize bytes; otherwise returns an
   error and leaves the destination empty. */
int strcpy_s(char *destination, unsigned int destinationSize, const char *source)
{
    size_t length;
    if (destination == NULL || destinationSize == 0)
        return EINVAL;
    if (source == NULL)
    {
        destination[0] = '\0';
        return EINVAL;
    }
    length = strlen(source);
    if (length >= destinationSize)
    {
        destination[0] = '\0';
        return ERANGE;
    }
    memcpy(destination, source, length + 1);
    return 0;
}
