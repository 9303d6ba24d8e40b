/* Stand-in for ABEEncryption.dll, the native library whose AbeStrEncrypt encrypts a password with the broker's session key. */
#include <stdint.h>
#include <stdlib.h>

/*
 * BSTR as Mono marshals it on Linux: a pointer to UTF-16LE text, preceded by its length in
 * bytes (4 bytes) and followed by a 16-bit zero. Mono frees a returned BSTR with free(ptr - 4).
 */
typedef uint16_t *BSTR;

static uint32_t bstrLen(const BSTR s)
{
    return s == NULL ? 0 : ((const uint32_t *)s)[-1] / 2;
}

static BSTR allocBstr(uint32_t units)
{
    uint32_t *block = malloc(4 + units * 2 + 2);
    if (block == NULL)
        return NULL;
    block[0] = units * 2;
    BSTR text = (BSTR)(block + 1);
    text[units] = 0;
    return text;
}

/*
 * Each code unit of the text is XORed with the key's code unit at the same position (the key
 * repeats), rotated left by the low 4 bits of that key unit, and written as four upper-case hex
 * digits. The broker reverses it: parse, rotate right, XOR.
 */
BSTR AbeStrEncrypt(BSTR key, BSTR text)
{
    static const char hex[] = "0123456789ABCDEF";
    uint32_t keyLen = bstrLen(key);
    uint32_t textLen = bstrLen(text);
    BSTR out = allocBstr(textLen * 4);
    if (out == NULL)
        return NULL;
    for (uint32_t i = 0; i < textLen; i++)
    {
        uint16_t k = keyLen == 0 ? 0 : key[i % keyLen];
        uint16_t v = text[i] ^ k;
        unsigned r = k & 15;
        v = (uint16_t)((v << r) | (v >> ((16 - r) & 15)));
        for (int d = 0; d < 4; d++)
            out[i * 4 + d] = hex[(v >> (12 - 4 * d)) & 15];
    }
    return out;
}
