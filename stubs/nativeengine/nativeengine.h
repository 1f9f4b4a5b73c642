/* Stand-in for the native engine (libnativeengine): shared declarations of nativeengine.c and
 * the generated nativeengine_generated.c. */
#ifndef NATIVEENGINE_H
#define NATIVEENGINE_H

#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { unsigned char r, g, b, a; } ne_color32;
typedef struct { int drawCalls, triangles, fps; } ne_renderstats;

/* a new unique non-zero handle */
void *ne_new_handle(void);
/* a new handle for a native object of the named class, logged through the engine's log */
void *ne_construct(const char *className);
/* drops every value stored for a handle */
void ne_forget(void *handle);

/* values stored per handle (0 for static entry points) under the entry point's name suffix */
void ne_set_int(void *handle, const char *key, int64_t value);
int64_t ne_get_int(void *handle, const char *key);
void ne_set_num(void *handle, const char *key, double value);
double ne_get_num(void *handle, const char *key);
void ne_set_str(void *handle, const char *key, const char *value);
const char *ne_get_str(void *handle, const char *key);
void ne_set_bytes(void *handle, const char *key, const void *value, int size);
void ne_get_bytes(void *handle, const char *key, void *ret);

#endif
