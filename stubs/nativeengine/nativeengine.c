/* Stand-in for the native engine (libnativeengine): the entry points that must really work.
 * The main loop (OnStarted with the arguments one per line, UpdateScene each frame, OnEnded), game
 * object transforms (parent and local values, world values composed from them), file access to the
 * data folder on disk, native strings, string ids, number texts, paths, the BI tracking local storage
 * and tracked events (written to the log), the room server's listening socket on this machine, and the
 * per-handle value store that the generated getters and setters use, and the Flash player's answer to an
 * ActionScript call (a new blank clip). Rendering, sound, the rest of the Flash player, the other
 * network, social, ads and analytics entry points are in nativeengine_generated.c and do nothing. */
#include "nativeengine.h"

#include <errno.h>
#include <math.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* ---- per-handle value store ---- */

typedef struct entry {
	void *handle;
	char *key;
	int64_t i;
	double d;
	char *s;
	int size;
	unsigned char bytes[64];
	struct entry *next;
} entry;

#define BUCKETS 4096
static entry *table[BUCKETS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static intptr_t next_handle = 0x10000;

static unsigned bucket(void *handle, const char *key)
{
	unsigned h = (unsigned)((uintptr_t)handle >> 4);
	while (*key)
		h = h * 31 + (unsigned char)*key++;
	return h % BUCKETS;
}

/* the entry for handle and key, created when create is set; call with lock held */
static entry *find(void *handle, const char *key, int create)
{
	unsigned b = bucket(handle, key);
	entry *e;
	for (e = table[b]; e; e = e->next)
		if (e->handle == handle && strcmp(e->key, key) == 0)
			return e;
	if (!create)
		return NULL;
	e = calloc(1, sizeof(entry));
	e->handle = handle;
	e->key = strdup(key);
	e->next = table[b];
	table[b] = e;
	return e;
}

void *ne_new_handle(void)
{
	void *h;
	pthread_mutex_lock(&lock);
	next_handle += 16;
	h = (void *)next_handle;
	pthread_mutex_unlock(&lock);
	return h;
}

void ne_forget(void *handle)
{
	int b;
	pthread_mutex_lock(&lock);
	for (b = 0; b < BUCKETS; b++) {
		entry **p = &table[b];
		while (*p) {
			entry *e = *p;
			if (e->handle == handle) {
				*p = e->next;
				free(e->key);
				free(e->s);
				free(e);
			} else {
				p = &e->next;
			}
		}
	}
	pthread_mutex_unlock(&lock);
}

void ne_set_int(void *handle, const char *key, int64_t value)
{
	pthread_mutex_lock(&lock);
	find(handle, key, 1)->i = value;
	pthread_mutex_unlock(&lock);
}

int64_t ne_get_int(void *handle, const char *key)
{
	entry *e;
	int64_t r;
	pthread_mutex_lock(&lock);
	e = find(handle, key, 0);
	r = e ? e->i : 0;
	pthread_mutex_unlock(&lock);
	return r;
}

void ne_set_num(void *handle, const char *key, double value)
{
	pthread_mutex_lock(&lock);
	find(handle, key, 1)->d = value;
	pthread_mutex_unlock(&lock);
}

double ne_get_num(void *handle, const char *key)
{
	entry *e;
	double r;
	pthread_mutex_lock(&lock);
	e = find(handle, key, 0);
	r = e ? e->d : 0;
	pthread_mutex_unlock(&lock);
	return r;
}

void ne_set_str(void *handle, const char *key, const char *value)
{
	entry *e;
	pthread_mutex_lock(&lock);
	e = find(handle, key, 1);
	free(e->s);
	e->s = value ? strdup(value) : NULL;
	pthread_mutex_unlock(&lock);
}

/* the stored text, "" when none was stored */
const char *ne_get_str(void *handle, const char *key)
{
	entry *e;
	const char *r;
	pthread_mutex_lock(&lock);
	e = find(handle, key, 0);
	r = e && e->s ? e->s : "";
	pthread_mutex_unlock(&lock);
	return r;
}

void ne_set_bytes(void *handle, const char *key, const void *value, int size)
{
	entry *e;
	if (!value || size > (int)sizeof(e->bytes))
		return;
	pthread_mutex_lock(&lock);
	e = find(handle, key, 1);
	memcpy(e->bytes, value, size);
	e->size = size;
	pthread_mutex_unlock(&lock);
}

/* writes the stored struct to ret; leaves ret as it is when nothing was stored */
void ne_get_bytes(void *handle, const char *key, void *ret)
{
	entry *e;
	pthread_mutex_lock(&lock);
	e = find(handle, key, 0);
	if (e && ret)
		memcpy(ret, e->bytes, e->size);
	pthread_mutex_unlock(&lock);
}

/* ---- logging through the engine's log function ---- */

typedef void (*log_function)(int level, const char *category, const char *text);
static log_function log_fn;

EXPORT void Logger_SetLogFunction(void *logFunction)
{
	log_fn = (log_function)logFunction;
}

static void ne_log(const char *format, ...)
{
	char text[1024];
	va_list args;
	if (!log_fn)
		return;
	va_start(args, format);
	vsnprintf(text, sizeof(text), format, args);
	va_end(args);
	log_fn(3 /* Info */, "nativeengine", text);
}

void *ne_construct(const char *className)
{
	void *h = ne_new_handle();
	ne_log("created native %s %p", className, h);
	return h;
}

/* ---- paths ---- */

static char root_path[4096];
static char data_path[4096];
static char save_path[4096];
static char cache_path[4096];
static char dlc_path[4096];
static char temp_dlc_path[4096];

static void make_dirs(const char *path)
{
	char tmp[4096];
	char *p;
	snprintf(tmp, sizeof(tmp), "%s", path);
	for (p = tmp + 1; *p; p++) {
		if (*p == '/') {
			*p = 0;
			mkdir(tmp, 0755);
			*p = '/';
		}
	}
	mkdir(tmp, 0755);
}

/* save and cache folders live under $TMPDIR/nativeengine, outside the data */
static void init_paths(void)
{
	const char *tmp = getenv("TMPDIR");
	if (save_path[0])
		return;
	if (!tmp || !*tmp)
		tmp = "/tmp";
	snprintf(save_path, sizeof(save_path), "%s/nativeengine/Save", tmp);
	snprintf(cache_path, sizeof(cache_path), "%s/nativeengine/Cache", tmp);
	snprintf(dlc_path, sizeof(dlc_path), "%s/dlc", cache_path);
	snprintf(temp_dlc_path, sizeof(temp_dlc_path), "%s/dlc_tmp", cache_path);
	make_dirs(save_path);
	make_dirs(dlc_path);
	make_dirs(temp_dlc_path);
}

EXPORT void *PathResolver_PathSeparator(void) { return "/"; }
EXPORT void *PathResolver_DlcDirName(void) { return "dlc"; }
EXPORT void *PathResolver_DlcDirAlias(void) { return "dlc"; }
EXPORT void *PathResolver_TempDlcDirName(void) { return "dlc_tmp"; }
EXPORT void *PathResolver_DataPackDotedExtension(void) { return ".pak"; }
EXPORT void *PathResolver_DataPackIndexDotedExtension(void) { return ".pakidx"; }
EXPORT void *PathResolver_GetRootPath(void) { return root_path; }
EXPORT void *PathResolver_GetDataPath(void) { return data_path; }
EXPORT void *PathResolver_GetSavePath(void) { init_paths(); return save_path; }
EXPORT void *PathResolver_GetCachePath(void) { init_paths(); return cache_path; }
EXPORT void *PathResolver_GetDlcDirPath(void) { init_paths(); return dlc_path; }
EXPORT void *PathResolver_GetTempDlcDirPath(void) { init_paths(); return temp_dlc_path; }

/* ---- native strings ---- */

EXPORT void *MoreMarshal_CreateNativeString(const char *data) { return strdup(data ? data : ""); }
EXPORT void MoreMarshal_DestroyNativeString(void *nativeString) { free(nativeString); }
EXPORT void *MoreMarshal_NativeStringToString(void *nativeString) { return nativeString; }
EXPORT int MoreMarshal_GetNativeStringByteCount(void *nativeString) { return nativeString ? (int)strlen(nativeString) : 0; }
/* the caller destroys this one, so it gets its own copy */
EXPORT void *SocialComponent_GetLinkAccountActionToken(void) { return strdup(ne_get_str(0, "SocialComponent_LinkAccountActionToken")); }

/* No string tables are loaded, so a string id resolves to itself. As LocalizationManager expects,
 * a text under 1024 bytes lives in a buffer that the next call reuses, a longer one is the
 * caller's to free. */
EXPORT void *LocalizationManager_ResolveStringId_private(const char *stringID)
{
	static char text[1024];
	if (!stringID || strlen(stringID) >= sizeof text)
		return strdup(stringID ? stringID : "");
	return strcpy(text, stringID);
}

EXPORT void *LocalizationManager_ResolveStringId_private0(const char *tableID, const char *stringID)
{
	(void)tableID;
	return LocalizationManager_ResolveStringId_private(stringID);
}

/* numbers as plain decimal text, in a buffer that the next call reuses */
static char number_text[64];
EXPORT void *LocalizationManager_FormatNumber(int i) { snprintf(number_text, sizeof number_text, "%d", i); return number_text; }
EXPORT void *LocalizationManager_FormatFloat_private(float f, int precision) { snprintf(number_text, sizeof number_text, "%.*f", precision, f); return number_text; }

/* ---- BI tracking local storage: numbers and texts kept per key while the program runs ---- */

static char saved_numbers, saved_texts; /* their addresses are the value store's handles */

/* removes handle's value under key; 1 when there was one */
static int remove_value(void *handle, const char *key)
{
	entry **p, *e;
	pthread_mutex_lock(&lock);
	for (p = &table[bucket(handle, key)]; (e = *p) && !(e->handle == handle && strcmp(e->key, key) == 0); p = &e->next)
		;
	if (e) {
		*p = e->next;
		free(e->key);
		free(e->s);
		free(e);
	}
	pthread_mutex_unlock(&lock);
	return e != NULL;
}

static int has_value(void *handle, const char *key)
{
	int r;
	pthread_mutex_lock(&lock);
	r = find(handle, key, 0) != NULL;
	pthread_mutex_unlock(&lock);
	return r;
}

EXPORT void BITrackingManager_SetLocalStorageSavedNumber(const char *key, int value) { ne_set_int(&saved_numbers, key, value); }
EXPORT void BITrackingManager_SetLocalStorageSavedNumber0(const char *key, unsigned int value) { ne_set_int(&saved_numbers, key, value); }
EXPORT int BITrackingManager_GetLocalStorageSavedNumber(const char *key) { return (int)ne_get_int(&saved_numbers, key); }
EXPORT unsigned int BITrackingManager_GetLocalStorageSavedNumberUint(const char *key) { return (unsigned int)ne_get_int(&saved_numbers, key); }
EXPORT unsigned char BITrackingManager_GetLocalStorageSavedBool(const char *key) { return ne_get_int(&saved_numbers, key) != 0; }
EXPORT unsigned char BITrackingManager_HasLocalStorageSavedNumber(const char *key) { return has_value(&saved_numbers, key); }
EXPORT unsigned char BITrackingManager_RemoveLocalStorageSavedNumber(const char *key) { return remove_value(&saved_numbers, key); }
EXPORT void BITrackingManager_SetLocalStorageSavedString(const char *key, const char *value) { ne_set_str(&saved_texts, key, value); }
/* NULL when no text was saved under key */
EXPORT void *BITrackingManager_GetLocalStorageSavedString(const char *key) { return has_value(&saved_texts, key) ? (void *)ne_get_str(&saved_texts, key) : NULL; }

/* an event is written to the log; no server is reached */
EXPORT void BITrackingManager_TrackEvent_private(const char *eventName, const char *dataJson) { ne_log("tracked event %s %s", eventName, dataJson); }

/* ---- room server: a TCP socket listening on this machine; no client connects through it ---- */

static int server_socket = -1;

/* the port listened on (localPort, or one the system picks for 0); 0 when it cannot listen */
EXPORT int ServerManager_private_StartServer(const char *path, void *onClientConnected, void *onConnectionClosed, int localPort, unsigned char tunneling)
{
	struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(localPort), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
	socklen_t size = sizeof(address);
	int s = socket(AF_INET, SOCK_STREAM, 0);
	if (s < 0 || bind(s, (struct sockaddr *)&address, size) != 0 || listen(s, 8) != 0 || getsockname(s, (struct sockaddr *)&address, &size) != 0) {
		ne_log("room server cannot listen on port %d: %s", localPort, strerror(errno));
		if (s >= 0)
			close(s);
		return 0;
	}
	server_socket = s;
	ne_log("room server listening on 127.0.0.1:%d", ntohs(address.sin_port));
	return ntohs(address.sin_port);
}

EXPORT void ServerManager_private_Shutdown(void)
{
	if (server_socket >= 0) {
		close(server_socket);
		server_socket = -1;
		ne_log("room server stopped listening");
	}
}

/* ---- files: PathResolver.FileType Asset, Data, Save, SaveRead, Cache, CacheRead, AssetBuiltWin, Append ---- */

typedef struct {
	FILE *f;
	int write;
} stream;

static void resolve(char *out, size_t size, const char *relativePath, int type)
{
	const char *base = data_path;
	init_paths();
	if (type == 2 || type == 3)
		base = save_path;
	else if (type == 4 || type == 5 || type == 7)
		base = cache_path;
	if (relativePath[0] == '/' && strncmp(relativePath, base, strlen(base)) == 0)
		snprintf(out, size, "%s", relativePath);
	else
		snprintf(out, size, "%s/%s", base, relativePath + strspn(relativePath, "/"));
}

EXPORT void *TalrolinStream_private_Construct(const char *relativePath, int type)
{
	static const char *modes[] = { "rb", "rb", "w+b", "rb", "w+b", "rb", "rb", "a+b" };
	char path[4096];
	stream *s = calloc(1, sizeof(stream));
	resolve(path, sizeof(path), relativePath ? relativePath : "", type);
	if (type >= 0 && type < 8) {
		s->write = modes[type][0] != 'r';
		if (s->write) {
			char dir[4096];
			char *slash;
			snprintf(dir, sizeof(dir), "%s", path);
			slash = strrchr(dir, '/');
			if (slash) {
				*slash = 0;
				make_dirs(dir);
			}
		}
		s->f = fopen(path, modes[type]);
	}
	ne_log("%s %s", s->f ? "opened" : "cannot open", path);
	return s;
}

EXPORT void TalrolinStream_private_Destruct(void *self)
{
	stream *s = self;
	if (s && s->f)
		fclose(s->f);
	free(s);
}

EXPORT unsigned char TalrolinStream_private_GetIsOpen(void *self) { return ((stream *)self)->f != NULL; }
EXPORT unsigned char TalrolinStream_private_GetCanRead(void *self) { return ((stream *)self)->f != NULL; }
EXPORT unsigned char TalrolinStream_private_GetCanSeek(void *self) { return ((stream *)self)->f != NULL; }
EXPORT unsigned char TalrolinStream_private_GetCanWrite(void *self) { return ((stream *)self)->f && ((stream *)self)->write; }

EXPORT int TalrolinStream_private_GetLength(void *self)
{
	struct stat st;
	stream *s = self;
	if (!s->f)
		return 0;
	fflush(s->f);
	return fstat(fileno(s->f), &st) == 0 ? (int)st.st_size : 0;
}

EXPORT int TalrolinStream_private_GetPosition(void *self) { stream *s = self; return s->f ? (int)ftell(s->f) : 0; }
EXPORT void TalrolinStream_private_SetPosition(void *self, int pos) { stream *s = self; if (s->f) fseek(s->f, pos, SEEK_SET); }
EXPORT void TalrolinStream_private_Flush(void *self) { stream *s = self; if (s->f) fflush(s->f); }

/* seekOrigin is System.IO.SeekOrigin: Begin, Current, End */
EXPORT int TalrolinStream_private_Seek(void *self, int pos, int seekOrigin)
{
	stream *s = self;
	if (!s->f)
		return 0;
	fseek(s->f, pos, seekOrigin == 1 ? SEEK_CUR : seekOrigin == 2 ? SEEK_END : SEEK_SET);
	return (int)ftell(s->f);
}

EXPORT void TalrolinStream_private_SetLength(void *self, int length)
{
	stream *s = self;
	if (s->f) {
		fflush(s->f);
		if (ftruncate(fileno(s->f), length) != 0)
			errno = 0;
	}
}

EXPORT int TalrolinStream_private_Read(void *self, void *buffer, int offset, int count)
{
	stream *s = self;
	return s->f ? (int)fread((char *)buffer + offset, 1, count, s->f) : 0;
}

EXPORT void TalrolinStream_private_Write(void *self, void *buffer, int offset, int count)
{
	stream *s = self;
	if (s->f && s->write)
		fwrite((char *)buffer + offset, 1, count, s->f);
}

EXPORT void TalrolinStream_private_Write0(void *self, const char *text)
{
	stream *s = self;
	if (s->f && s->write && text)
		fputs(text, s->f);
}

EXPORT unsigned char TalrolinStream_private_CopyFrom(void *self, void *srcStream)
{
	stream *s = self, *src = srcStream;
	char buffer[65536];
	size_t n;
	if (!s->f || !s->write || !src || !src->f)
		return 0;
	while ((n = fread(buffer, 1, sizeof(buffer), src->f)) > 0)
		fwrite(buffer, 1, n, s->f);
	return 1;
}

EXPORT unsigned char TalrolinStream_private_Exists(const char *path)
{
	char full[4096];
	struct stat st;
	resolve(full, sizeof(full), path ? path : "", 1);
	if (stat(full, &st) != 0)
		return 0;
	if (S_ISREG(st.st_mode))
		ne_log("found %s", full);
	return 1;
}

/* no zip packs are mounted: the data is read from the folder */
EXPORT void *TalrolinStream_private_ListZipDir(const char *relativePath, unsigned char isRecursive) { return NULL; }
EXPORT void *TalrolinStream_private_ListDirAutoMake(const char *path, const char *pattern) { return NULL; }
EXPORT int TalrolinStream_private_GetFreeDiskSpace(void) { return 1 << 30; }

/* ---- game objects: parent, local position/rotation/scale, composed world values ---- */

typedef struct { float x, y, z; } vec3;
typedef struct { float x, y, z, w; } quat;

typedef struct node {
	vec3 position;
	quat rotation;
	vec3 scale;
	struct node *parent;
} node;

static quat qmul(quat a, quat b)
{
	quat r = {
		a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
		a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
		a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
		a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z,
	};
	return r;
}

static quat qconj(quat q)
{
	quat r = { -q.x, -q.y, -q.z, q.w };
	return r;
}

static vec3 qrot(quat q, vec3 v)
{
	quat p = { v.x, v.y, v.z, 0 };
	quat r = qmul(qmul(q, p), qconj(q));
	vec3 o = { r.x, r.y, r.z };
	return o;
}

static vec3 vmul(vec3 a, vec3 b) { vec3 r = { a.x * b.x, a.y * b.y, a.z * b.z }; return r; }
static vec3 vdiv(vec3 a, vec3 b) { vec3 r = { b.x ? a.x / b.x : 0, b.y ? a.y / b.y : 0, b.z ? a.z / b.z : 0 }; return r; }
static vec3 vadd(vec3 a, vec3 b) { vec3 r = { a.x + b.x, a.y + b.y, a.z + b.z }; return r; }
static vec3 vsub(vec3 a, vec3 b) { vec3 r = { a.x - b.x, a.y - b.y, a.z - b.z }; return r; }

static quat world_rotation(node *n) { return n->parent ? qmul(world_rotation(n->parent), n->rotation) : n->rotation; }

/* a point given in n's local frame, in world space */
static vec3 to_world(node *n, vec3 v)
{
	vec3 p = vadd(n->position, qrot(n->rotation, vmul(n->scale, v)));
	return n->parent ? to_world(n->parent, p) : p;
}

/* a world point in n's local frame */
static vec3 to_object(node *n, vec3 v)
{
	vec3 p = n->parent ? to_object(n->parent, v) : v;
	return vdiv(qrot(qconj(n->rotation), vsub(p, n->position)), n->scale);
}

/* a world point in the frame n's local position is given in (its parent's) */
static vec3 to_parent(node *n, vec3 v) { return n->parent ? to_object(n->parent, v) : v; }

EXPORT void *GameObject_Construct(void)
{
	node *n = calloc(1, sizeof(node));
	n->rotation.w = 1;
	n->scale.x = n->scale.y = n->scale.z = 1;
	return n;
}

/* the node stays allocated, as children may still name it as their parent */
EXPORT void GameObject_Destruct(void *self) { ne_forget(self); }

EXPORT void GameObject_OnParentChanged_private(void *self, void *newParent) { if (self) ((node *)self)->parent = newParent; }
EXPORT void GameObject_OnNameChanged_private(void *self, const char *name) { ne_set_str(self, "GameObject_Name", name); }

EXPORT void GameObject_SetLocalPosition_private(void *self, void *value) { if (self) ((node *)self)->position = *(vec3 *)value; }
EXPORT void GameObject_GetLocalPosition_private(void *self, void *ret) { if (self) *(vec3 *)ret = ((node *)self)->position; }
EXPORT void GameObject_SetLocalRotation_private(void *self, void *value) { if (self) ((node *)self)->rotation = *(quat *)value; }
EXPORT void GameObject_GetLocalRotation_private(void *self, void *ret) { if (self) *(quat *)ret = ((node *)self)->rotation; }
EXPORT void GameObject_SetLocalScale_private(void *self, void *value) { if (self) ((node *)self)->scale = *(vec3 *)value; }
EXPORT void GameObject_GetLocalScale_private(void *self, void *ret) { if (self) *(vec3 *)ret = ((node *)self)->scale; }

EXPORT void GameObject_GetWorldPosition_private(void *self, void *ret)
{
	node *n = self;
	if (n)
		*(vec3 *)ret = n->parent ? to_world(n->parent, n->position) : n->position;
}

EXPORT void GameObject_SetWorldPosition_private(void *self, void *value)
{
	node *n = self;
	if (n)
		n->position = to_parent(n, *(vec3 *)value);
}

EXPORT void GameObject_GetWorldRotation_private(void *self, void *ret) { if (self) *(quat *)ret = world_rotation(self); }

EXPORT void GameObject_SetWorldRotation_private(void *self, void *value)
{
	node *n = self;
	if (n)
		n->rotation = n->parent ? qmul(qconj(world_rotation(n->parent)), *(quat *)value) : *(quat *)value;
}

EXPORT void GameObject_ObjectToWorld(void *self, void *vector3, void *ret) { if (self) *(vec3 *)ret = to_world(self, *(vec3 *)vector3); }
EXPORT void GameObject_WorldToObject(void *self, void *vector3, void *ret) { if (self) *(vec3 *)ret = to_object(self, *(vec3 *)vector3); }

/* ---- meshes: a custom mesh takes parts; nothing is drawn ---- */

EXPORT int MeshComponent_InitCustomMesh_private(void *self) { (void)self; return 1; }

/* ---- Flash player: no movie plays, so an ActionScript call answers with a new blank clip ---- */

/* a new value holding a new clip; both keep their members per handle (the generated getters and
 * setters) and each is freed by its own Destruct */
static void *new_blank_clip_value(void)
{
	void *value = ne_construct("ASValue");
	ne_set_int(value, "ASValue_InternalType", 5 /* ASValue.InternalType.Dictionary, the type a clip is read from */);
	ne_set_int(value, "ASValue_Character_private", (int64_t)(intptr_t)ne_construct("ASCharacter"));
	return value;
}

EXPORT void *MenuComponent_InvokeStaticMethod_private(void *self, const char *packageName, const char *className, const char *methodName, void *args)
{
	return new_blank_clip_value();
}

EXPORT void *ASCharacter_InvokeMethod_private(void *self, const char *methodName, void *arguments)
{
	return new_blank_clip_value();
}

/* ---- application and main loop ---- */

typedef int (*on_started_function)(const char *argument);
typedef void (*on_ended_function)(void);
typedef int (*update_scene_function)(double dt);

static int host_argc;
static char **host_argv;
static int frame_limit = -1;
static volatile int stop_requested;
static int started;
static int mode = -1;
static int is_editor;
static on_ended_function on_ended;
static update_scene_function update_scene;
static void *application;

/* the host's own command-line arguments, passed on after MainLoop_Start's as the engine's arguments */
EXPORT void NativeEngine_SetArguments(int argc, const char **argv)
{
	int i;
	host_argv = calloc(argc + 1, sizeof(char *));
	for (i = 0; i < argc; i++)
		host_argv[i] = strdup(argv[i]);
	host_argc = argc;
}

/* frames run by MainLoop_Start before it stops by itself; 0 runs until MainLoop_Stop.
 * Without a call, NATIVEENGINE_FRAMES is read, else 100 frames are run. */
EXPORT void NativeEngine_SetFrameLimit(int frames)
{
	frame_limit = frames;
}

EXPORT void *GameApplication_Construct(void *update, void *enterBackground, void *enterForeground, const char *rootPath,
	const char *dataPaths, const char *credentials, unsigned char useMinimapPerformance)
{
	void *self = ne_new_handle();
	snprintf(root_path, sizeof(root_path), "%s", rootPath ? rootPath : "");
	snprintf(data_path, sizeof(data_path), "%s", dataPaths ? dataPaths : "");
	data_path[strcspn(data_path, ";")] = 0;
	update_scene = (update_scene_function)update;
	application = self;
	ne_set_int(self, "GameApplication_PlayMode_private", 4 /* Stopped, until the engine starts playing */);
	return self;
}

EXPORT void GameApplication_Destruct(void *self)
{
	ne_log("GameApplication destroyed");
	ne_forget(self);
	if (self == application) {
		application = NULL;
		update_scene = NULL;
	}
}

static int frames_run, frames_updated;

/* one frame; the frame time follows the application's framerate limit */
static double frame(void)
{
	double limit = application ? ne_get_num(application, "GameApplication_FramerateLimit") : 0;
	double dt = limit > 0 ? 1.0 / limit : 1.0 / 30;
	int updated = update_scene && update_scene(dt);
	frames_run++;
	frames_updated += updated != 0;
	if (frames_run == 1 || frames_run % 30 == 0)
		ne_log("frame %d: UpdateScene(%.4f s) %s", frames_run, dt, updated ? "updated the scene" : "did not update the scene");
	return dt;
}

static double now(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec + t.tv_nsec / 1e9;
}

EXPORT int MainLoop_Start(int argc, const char **argv, int startMode, void *onStarted)
{
	size_t size = 1;
	char *arguments;
	int i;
	double next;

	for (i = 0; i < argc; i++)
		size += strlen(argv[i]) + 1;
	for (i = 0; i < host_argc; i++)
		size += strlen(host_argv[i]) + 1;
	arguments = calloc(size, 1);
	for (i = 0; i < argc; i++)
		strcat(strcat(arguments, argv[i]), "\n");
	for (i = 0; i < host_argc; i++)
		strcat(strcat(arguments, host_argv[i]), "\n");

	if (frame_limit < 0)
		frame_limit = getenv("NATIVEENGINE_FRAMES") ? atoi(getenv("NATIVEENGINE_FRAMES")) : 100;
	mode = startMode;
	started = 1;
	stop_requested = 0;
	frames_run = frames_updated = 0;
	((on_started_function)onStarted)(arguments);
	for (i = 0; arguments[i]; i++)
		if (arguments[i] == '\n')
			arguments[i] = ' ';
	ne_log("MainLoop_Start (mode %d): OnStarted ran with arguments %s", startMode, arguments);
	free(arguments);

	next = now();
	while (!stop_requested && (frame_limit == 0 || frames_run < frame_limit)) {
		double dt = frame();
		struct timespec wait;
		next += dt;
		if (next > now()) {
			double d = next - now();
			wait.tv_sec = (time_t)d;
			wait.tv_nsec = (long)((d - (double)wait.tv_sec) * 1e9);
			nanosleep(&wait, NULL);
		}
	}

	ne_log("main loop stopped after %d frames (%d updated the scene), calling OnEnded", frames_run, frames_updated);
	started = 0;
	if (on_ended)
		on_ended();
	ne_log("OnEnded returned");
	return 0;
}

EXPORT void MainLoop_SetOnEnded(void *onEnded) { on_ended = (on_ended_function)onEnded; }
EXPORT void MainLoop_Loop(void) { frame(); }
EXPORT void MainLoop_Stop(void) { stop_requested = 1; }
EXPORT unsigned char MainLoop_IsStarted(void) { return started; }
EXPORT int MainLoop_GetMode(void) { return mode; }
EXPORT void MainLoop_SetIsEditor_private(unsigned char value) { is_editor = value; }
EXPORT unsigned char MainLoop_GetIsEditor_private(void) { return is_editor; }
/* empty: the engine finds Data/ upward from the working folder */
EXPORT void *MainLoop_GetTalrolinRootPath(void) { return ""; }
