/* A stand-in for the Zoom Meeting SDK behind nook_zoom.dll / sdk.dll: the nz_* exports ZoomNative
   calls, with its signatures (strings are UTF-16, as .NET marshals LPWStr). The SDK isn't rebuilt:
   this keeps the one joined meeting and reports the SDK's status phases (1 connecting, 3 in meeting,
   7 ended, 0 idle) through the callbacks, so joining, the status, leaving and the self-test run. */
#include <stdint.h>
#include <stddef.h>

typedef void (*auth_cb)(int result);
typedef void (*status_cb)(int status, int result);

enum { IDLE = 0, CONNECTING = 1, IN_MEETING = 3, FAILED = 6, ENDED = 7 };

static auth_cb on_auth;
static status_cb on_status;
static int initialised, auth_result = -1, status = IDLE;
static uint64_t meeting;
static const uint16_t version[] = { 's','t','u','b','-','1','.','0', 0 };

static size_t wlen(const uint16_t *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static void set_status(int s, int result) { status = s; if (on_status) on_status(s, result); }

int nz_init(const uint16_t *domain, int enable_log, auth_cb auth, status_cb st)
{
    (void)enable_log;
    if (!wlen(domain) || !auth || !st) return 1;
    on_auth = auth; on_status = st; initialised = 1;
    return 0;
}

/* A signature is three dot-separated parts (header.payload.signature). */
int nz_auth(const uint16_t *jwt)
{
    size_t n = wlen(jwt), dots = 0;
    if (!initialised) return 1;
    for (size_t i = 0; i < n; i++) if (jwt[i] == '.') dots++;
    auth_result = dots == 2 && n > 10 ? 0 : 2;
    on_auth(auth_result);
    return 0;
}

int nz_auth_result(void) { return auth_result; }

static int enter(uint64_t number, const uint16_t *name)
{
    if (!initialised || auth_result != 0) return 1;
    if (status != IDLE) return 6;
    if (!number || !wlen(name)) return 2;
    meeting = number;
    set_status(CONNECTING, 0);
    set_status(IN_MEETING, 0);
    return 0;
}

int nz_start(uint64_t number, const uint16_t *zak, const uint16_t *name)
{
    if (!wlen(zak)) return 2;
    return enter(number, name);
}

int nz_join(uint64_t number, const uint16_t *password, const uint16_t *name, const uint16_t *zak, const uint16_t *on_behalf)
{
    (void)password; (void)zak; (void)on_behalf;
    return enter(number, name);
}

int nz_status(void) { return status; }

int nz_leave(void)
{
    if (status == IDLE) return 1;
    meeting = 0;
    set_status(ENDED, 0);
    set_status(IDLE, 0);
    return 0;
}

int nz_cleanup(void)
{
    if (status != IDLE) nz_leave();
    initialised = 0; auth_result = -1; on_auth = NULL; on_status = NULL;
    return 0;
}

const uint16_t *nz_version(void) { return version; }
