/*
 * Stand-in for Windows' kernel32.dll under Mono: the two ini readers that
 * AseLiteInstalUtils' LicenseServerInfo.LeerIni imports with CharSet.Unicode,
 * GetPrivateProfileStringW and GetPrivateProfileIntW. Strings arrive and are
 * returned as UTF-16; the ini file is read as UTF-8 text ([section] and
 * key=value lines, names compared without case, blanks around them ignored).
 * AseLiteInstalUtils.dll.config maps kernel32.dll onto this libkernel32.so.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef uint16_t WCHAR;

/* Converts between UTF-16 and UTF-8; returns the bytes written to out. */
static size_t convertir(const char *a, const char *de, const void *in, size_t tam_in, void *out, size_t tam_out)
{
    iconv_t cd = iconv_open(a, de);
    char *pin = (char *)in, *pout = out;
    size_t libre = tam_out;
    iconv(cd, &pin, &tam_in, &pout, &libre);
    iconv_close(cd);
    return tam_out - libre;
}

static size_t longitud16(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

static void a_utf8(const WCHAR *s, char *out, size_t tam)
{
    out[convertir("UTF-8", "UTF-16LE", s, longitud16(s) * 2, out, tam - 1)] = '\0';
}

static char *recortar(char *s)
{
    char *fin = s + strlen(s);
    while (isspace((unsigned char)*s)) s++;
    while (fin > s && isspace((unsigned char)fin[-1])) *--fin = '\0';
    return s;
}

/* Looks up key in section of the ini file; copies its value and returns 1 when found. */
static int leer_valor(const WCHAR *seccion16, const WCHAR *clave16, const WCHAR *fichero16, char *valor, size_t tam)
{
    char seccion[256], clave[256], fichero[4096], linea[1024];
    int en_seccion = 0, hallado = 0;
    a_utf8(seccion16, seccion, sizeof seccion);
    a_utf8(clave16, clave, sizeof clave);
    a_utf8(fichero16, fichero, sizeof fichero);

    FILE *f = fopen(fichero, "r");
    if (!f) return 0;
    while (!hallado && fgets(linea, sizeof linea, f)) {
        char *p = recortar(linea), *sep;
        if (*p == '[') {
            if ((sep = strchr(p, ']')) != NULL) *sep = '\0';
            en_seccion = strcasecmp(recortar(p + 1), seccion) == 0;
        } else if (en_seccion && (sep = strchr(p, '=')) != NULL) {
            *sep = '\0';
            if (strcasecmp(recortar(p), clave) == 0) {
                snprintf(valor, tam, "%s", recortar(sep + 1));
                hallado = 1;
            }
        }
    }
    fclose(f);
    return hallado;
}

/* Copies the value, or the default, into ret (at most size - 1 characters and a NUL); returns the characters copied. */
uint32_t GetPrivateProfileStringW(const WCHAR *app, const WCHAR *key, const WCHAR *def, WCHAR *ret, uint32_t size, const WCHAR *file)
{
    char valor[1024];
    size_t n;
    if (size == 0) return 0;
    if (leer_valor(app, key, file, valor, sizeof valor)) {
        n = convertir("UTF-16LE", "UTF-8", valor, strlen(valor), ret, (size - 1) * sizeof(WCHAR)) / sizeof(WCHAR);
    } else {
        n = def ? longitud16(def) : 0;
        if (n > size - 1) n = size - 1;
        memcpy(ret, def, n * sizeof(WCHAR));
    }
    ret[n] = 0;
    return (uint32_t)n;
}

/* Returns the value read as a decimal number, or the default when the key is absent. */
uint32_t GetPrivateProfileIntW(const WCHAR *app, const WCHAR *key, int32_t def, const WCHAR *file)
{
    char valor[1024];
    if (!leer_valor(app, key, file, valor, sizeof valor)) return (uint32_t)def;
    return (uint32_t)strtol(valor, NULL, 10);
}
