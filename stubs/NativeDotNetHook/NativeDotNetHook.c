/*
 * Stand-in for NativeDotNetHook[_x64].dll, the native half of the in-process injector (the maker's own,
 * not to be had). It exports what UiPath.ManagedDotNetHook binds, SetExecutionCallback and NativeTrace,
 * and ExecuteManaged, through which the code that drives the injector runs a public static method by
 * assembly path, type and method name with the registered callback. BSTR, VARIANT and SAFEARRAY keep
 * the OLE layouts; strings are UTF-16; BSTRs and arrays are malloc'd, as Mono allocates them on Linux.
 * Build: gcc -shared -fPIC -o NativeDotNetHook_x64.dll NativeDotNetHook.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t OLECHAR;
typedef OLECHAR *BSTR;

typedef struct SAFEARRAY {
    uint16_t cDims, fFeatures;
    uint32_t cbElements, cLocks;
    void *pvData;
    uint32_t cElements;
    int32_t lLbound;
} SAFEARRAY;

typedef struct VARIANT {
    uint16_t vt, wReserved1, wReserved2, wReserved3;
    union { int64_t llVal; BSTR bstrVal; SAFEARRAY *parray; void *record[2]; };
} VARIANT;

enum { VT_VARIANT = 12, VT_ARRAY = 0x2000, FADF_VARIANT = 0x0800 };

typedef int (*ManagedExecuteFn)(BSTR assemblyPath, BSTR typeName, BSTR methodName, VARIANT *args,
                                VARIANT *outArgs, VARIANT *result, VARIANT *errorMsg);

static ManagedExecuteFn g_execute;

static size_t str16len(const OLECHAR *s)
{
    size_t n = 0;
    while (s && s[n]) ++n;
    return n;
}

static char *to_utf8(const OLECHAR *s)
{
    size_t n = str16len(s), o = 0;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; ++i) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            out[o++] = (char)c;
        } else if (c < 0x800) {
            out[o++] = (char)(0xC0 | c >> 6);
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | c >> 12);
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | c >> 18);
            out[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

static BSTR alloc_bstr(const OLECHAR *s)
{
    size_t n = str16len(s);
    uint32_t *p = malloc(sizeof(uint32_t) + (n + 1) * sizeof(OLECHAR));
    *p = (uint32_t)(n * sizeof(OLECHAR));
    memcpy(p + 1, s, n * sizeof(OLECHAR));
    ((OLECHAR *)(p + 1))[n] = 0;
    return (BSTR)(p + 1);
}

static void free_bstr(BSTR s)
{
    if (s)
        free((uint32_t *)s - 1);
}

static void trace_utf8(int level, const char *msg)
{
    static const char *names[] = { "verbose", "info", "warning", "error", "fatal" };
    const char *name = level >= -1 && level <= 3 ? names[level + 1] : "?";
    fprintf(stderr, "NativeDotNetHook [%s] %s\n", name, msg);
    fflush(stderr);
}

/* Managed code traces here (Logger.DTInfo/DTWarning/DTError): 0 info, 1 warning, 2 error. */
void NativeTrace(int level, const OLECHAR *msg)
{
    char *text = to_utf8(msg);
    trace_utf8(level, text);
    free(text);
}

/* Hook.Initialize registers the managed callback; runtimeVersion is freed by the caller after the call. */
void SetExecutionCallback(BSTR runtimeVersion, ManagedExecuteFn callback)
{
    char *version = to_utf8(runtimeVersion);
    char line[256];
    snprintf(line, sizeof line, "execution callback %s for runtime %s", callback ? "set" : "cleared", version);
    trace_utf8(0, line);
    free(version);
    g_execute = callback;
}

/*
 * Runs typeName.methodName of the assembly at assemblyPath through the registered callback with the argc
 * VARIANTs of argv. On return outArgv holds the arguments after the call (ref arguments written back),
 * *result the return value and, on failure, *errorMsg the message. Returns 1 on success, 0 on failure and
 * -1 when no callback is registered. The VARIANTs handed back belong to the caller.
 */
int ExecuteManaged(const OLECHAR *assemblyPath, const OLECHAR *typeName, const OLECHAR *methodName,
                   int argc, VARIANT *argv, VARIANT *outArgv, VARIANT *result, VARIANT *errorMsg)
{
    if (!g_execute)
        return -1;

    SAFEARRAY in = { 1, FADF_VARIANT, sizeof(VARIANT), 0, argv, (uint32_t)argc, 0 };
    VARIANT args = { .vt = VT_ARRAY | VT_VARIANT, .parray = &in };
    VARIANT out = { 0 };
    BSTR assembly = alloc_bstr(assemblyPath), type = alloc_bstr(typeName), method = alloc_bstr(methodName);

    int ok = g_execute(assembly, type, method, &args, &out, result, errorMsg);

    if (out.vt == (VT_ARRAY | VT_VARIANT) && out.parray) {
        uint32_t n = out.parray->cElements < (uint32_t)argc ? out.parray->cElements : (uint32_t)argc;
        memcpy(outArgv, out.parray->pvData, n * sizeof(VARIANT));
        free(out.parray->pvData);
        free(out.parray);
    }
    free_bstr(assembly);
    free_bstr(type);
    free_bstr(method);
    return ok;
}
