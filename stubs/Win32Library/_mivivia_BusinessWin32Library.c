/*
 * Stand-in for _mivivia_BusinessWin32Library.dll, the maker's Windows DLL that the console's
 * cre, enc and dec call through DllImport. Built with gcc as lib_mivivia_BusinessWin32Library.so,
 * the name under which Mono finds that DllImport. It is not the maker's cipher: Encrypt writes each
 * UTF-16 code unit as four hex digits, Decrypt reads them back. Both return malloc'd UTF-16 text,
 * which Mono frees.
 */
#include <stdint.h>
#include <stdlib.h>

static size_t length16(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

uint16_t *Encrypt(const uint16_t *s)
{
    static const char digits[] = "0123456789ABCDEF";
    size_t n = length16(s);
    uint16_t *out = malloc((4 * n + 1) * sizeof(uint16_t));
    for (size_t i = 0; i < n; i++)
        for (int d = 0; d < 4; d++)
            out[4 * i + d] = digits[(s[i] >> (12 - 4 * d)) & 0xF];
    out[4 * n] = 0;
    return out;
}

static int hexValue(uint16_t c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    return 0;
}

uint16_t *Decrypt(const uint16_t *s)
{
    size_t n = length16(s) / 4;
    uint16_t *out = malloc((n + 1) * sizeof(uint16_t));
    for (size_t i = 0; i < n; i++) {
        out[i] = 0;
        for (int d = 0; d < 4; d++)
            out[i] = (uint16_t)(out[i] << 4 | hexValue(s[4 * i + d]));
    }
    out[n] = 0;
    return out;
}
