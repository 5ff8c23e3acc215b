/* Stand-in for the native MaDLL.dll that CVisaInstrumentApp imports; gcc builds it into
   libMaDLL.so and src/DorbeMex.dll.config maps C:\MaDLL.dll to it. */
#define _GNU_SOURCE
#include <locale.h>
#include <stdlib.h>

/* Parses a decimal number with a '.' decimal point, whatever the process locale is. */
float Convert(const char *str)
{
    locale_t c_locale = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
    float value = strtof_l(str, NULL, c_locale);
    freelocale(c_locale);
    return value;
}

float Add(float d1, float d2)
{
    return d1 + d2;
}
