/* Stands in for the Windows COM library ole32.dll, for the one call the project makes:
 * CoRegisterMessageFilter (007 MessageFilter, on every pool thread). Mono loads this library,
 * built as libole32.so, for DllImport("ole32.dll"). As in COM, each thread has one message
 * filter: registering one keeps a reference to it and hands the previous one back to the
 * caller (who then owns that reference), or releases it when the caller passes no out pointer.
 * With no COM servers here no call is ever made through the filter. */
#include <stddef.h>

typedef struct Unknown { struct UnknownVtbl *vtbl; } Unknown;
typedef struct UnknownVtbl {
    int (*QueryInterface)(Unknown *self, const void *iid, void **obj);
    unsigned (*AddRef)(Unknown *self);
    unsigned (*Release)(Unknown *self);
} UnknownVtbl;

static __thread Unknown *current;

int CoRegisterMessageFilter(Unknown *filter, Unknown **previous)
{
    if (filter) filter->vtbl->AddRef(filter);
    if (previous) *previous = current;
    else if (current) current->vtbl->Release(current);
    current = filter;
    return 0; /* S_OK */
}
