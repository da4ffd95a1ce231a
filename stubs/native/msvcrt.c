/* Stand-in for the Windows C runtime functions that Module1 calls (msvcrt.dll.so on Linux).
   Strings are UTF-16, 2 bytes a character, as on Windows; Linux's wchar_t is 4 bytes. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;

#define TRUNCATE ((size_t)-1)
#define STRUNCATE 80
#define DEFAULT_SECURITY_COOKIE ((uintptr_t)0x00002B992DDFA232ULL)

static int control_word;
uintptr_t __security_cookie = DEFAULT_SECURITY_COOKIE;

void *new(size_t size)
{
    return malloc(size);
}

void delete(void *block)
{
    free(block);
}

/* Copies at most count characters, or with count TRUNCATE as many as fit; a copy that does not fit
   leaves dest empty and gives ERANGE, one cut by TRUNCATE gives STRUNCATE. */
int wcsncpy_s(wchar16 *dest, size_t size, const wchar16 *src, size_t count)
{
    size_t n;
    if (dest == NULL || size == 0)
        return EINVAL;
    if (src == NULL) {
        dest[0] = 0;
        return EINVAL;
    }
    for (n = 0; n < count && src[n] != 0; n++) {
        if (n + 1 == size) {
            if (count == TRUNCATE) {
                dest[n] = 0;
                return STRUNCATE;
            }
            dest[0] = 0;
            return ERANGE;
        }
        dest[n] = src[n];
    }
    dest[n] = 0;
    return 0;
}

/* Compares with A-Z folded to a-z, as the C locale does. */
int _wcsicmp(const wchar16 *first, const wchar16 *second)
{
    wchar16 a, b;
    do {
        a = *first++;
        b = *second++;
        if (a >= 'A' && a <= 'Z')
            a += 'a' - 'A';
        if (b >= 'A' && b <= 'Z')
            b += 'a' - 'A';
    } while (a != 0 && a == b);
    return (int)a - (int)b;
}

/* The floating-point control word is a processor register: this stand-in only keeps the word. */
int SetControlWord(int word)
{
    int before = control_word;
    control_word = word;
    return before;
}

void __security_init_cookie(void)
{
    if (__security_cookie == DEFAULT_SECURITY_COOKIE)
        __security_cookie ^= (uintptr_t)time(NULL) ^ ((uintptr_t)getpid() << 16) ^ (uintptr_t)&__security_cookie;
}

/* Ends the C runtime's work without ending the process. */
void _cexit(void)
{
    fflush(NULL);
}
