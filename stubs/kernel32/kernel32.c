/*
 * Stand-in for the two Windows console calls that Batch.ConsoleEx.IsOutputRedirected makes under
 * Mono: GetStdHandle maps the standard handles -10, -11 and -12 to the descriptors 0, 1 and 2, and
 * GetFileType tells a character device (2) from a pipe (3) and anything else (1); 0 on error.
 */
#include <stdint.h>
#include <sys/stat.h>

intptr_t GetStdHandle( int nStdHandle )
{
    return -10 - nStdHandle;
}

int GetFileType( intptr_t hFile )
{
    struct stat st;
    if( fstat( (int)hFile, &st ) != 0 )
    {
        return 0;
    }
    if( S_ISCHR( st.st_mode ) )
    {
        return 2;
    }
    if( S_ISFIFO( st.st_mode ) )
    {
        return 3;
    }
    return 1;
}
