/*
 * Stand-in for the native WebRTC-to-SIP media handler library that 027 TalleTra loads by P/Invoke.
 * The real engine can't be had here. This plain replacement exports the functions the wrapper
 * calls, keeps lines and calls in memory, writes each request to the log file given at start,
 * and joins a call to the user of a line registered on this same handler (it arrives there as an
 * incoming call). No SIP, RTP or WebRTC traffic is sent: a call to any other destination stays
 * unanswered.
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S(x) ((x) ? (x) : "")

typedef struct {
    void (*registered)(const char *contact);
    void (*unregistered)(int code);
    void (*destroyed)(void);
    void (*incoming_call)(void *call, const char *destination, const char *dialog_set_id, const char *number, const char *display_name);
    void (*init_locality)(void *call, const char *destination);
} line_handler;

/* Callback order is the one the wrapper passes them in. */
typedef struct {
    void *get_offer, *get_answer;
    int (*set_answer)(const char *answer);
    int (*hold)(void);
    int (*held)(void);
    int (*ended)(void);
    int (*request_failed)(void);
    void (*party_updated)(const char *display_name, const char *caller_id);
    void (*message_arrived)(const char *text, int length);
    void (*message_failed)(const char *text, int length, int code);
    void (*message_delivered)(const char *text, int length);
    void (*sip_chat_allowed)(int allowed);
    int (*request_async_offer)(int transaction_id);
    int (*request_async_answer)(int transaction_id, const char *sdp);
    void (*dialog_set_updated)(const char *dialog_set_id);
    int (*established)(void);
} endpoint_handler;

typedef struct line {
    char *server, *proxy, *user, *auth_user;
    line_handler *handler;
    int registered;
    struct line *next;
} line;

typedef struct call {
    endpoint_handler *listener;
    struct call *peer;
    int active;
    char dialog_set_id[32];
    struct call *next;
} call;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int started, allow_sms, sip_port, log_level, last_id;
static char sip_interface[256], log_file[1024];
static line *lines;
static call *calls;

static char *dup(const char *s) { return strdup(S(s)); }

static void trace(const char *fmt, ...)
{
    if (!log_file[0] || log_level <= 0) return;
    FILE *f = fopen(log_file, "a");
    if (!f) return;
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

static int next_id(void)
{
    pthread_mutex_lock(&lock);
    int id = ++last_id;
    pthread_mutex_unlock(&lock);
    return id;
}

static int alive(call *c)
{
    pthread_mutex_lock(&lock);
    call *i = calls;
    while (i && i != c) i = i->next;
    pthread_mutex_unlock(&lock);
    return i != NULL;
}

int InitializeEx(const char *external_address, const char *webrtc_interface, const char *nsip_interface, int nsip_port,
                 int first_rtp, int last_rtp, int first_webrtc, int last_webrtc, int max_video_bandwidth, const char *logfile,
                 int odd_ports, int loglevel, int nallow_sms, int allow_party_info, int ice_lite)
{
    pthread_mutex_lock(&lock);
    snprintf(log_file, sizeof log_file, "%s", S(logfile));
    snprintf(sip_interface, sizeof sip_interface, "%s", S(nsip_interface));
    sip_port = nsip_port;
    log_level = loglevel;
    allow_sms = nallow_sms;
    started = 1;
    pthread_mutex_unlock(&lock);
    trace("Initialize external=%s webrtc=%s sip=%s:%d rtp=%d-%d webrtc_ports=%d-%d video=%d odd=%d sms=%d party=%d icelite=%d",
          S(external_address), S(webrtc_interface), sip_interface, sip_port, first_rtp, last_rtp, first_webrtc, last_webrtc,
          max_video_bandwidth, odd_ports, nallow_sms, allow_party_info, ice_lite);
    return 1;
}

int Initialize(const char *external_address, const char *webrtc_interface, const char *nsip_interface, int nsip_port,
               int first_rtp, int last_rtp, int first_webrtc, int last_webrtc, int max_video_bandwidth, const char *logfile,
               int odd_ports, int loglevel, int nallow_sms, int allow_party_info)
{
    return InitializeEx(external_address, webrtc_interface, nsip_interface, nsip_port, first_rtp, last_rtp, first_webrtc,
                        last_webrtc, max_video_bandwidth, logfile, odd_ports, loglevel, nallow_sms, allow_party_info, 0);
}

int Deinitialize(void)
{
    trace("Deinitialize");
    started = 0;
    return 1;
}

/* Lines */

void *WebRTCLineHandler_Constructor(void *registered, void *unregistered, void *destroyed, void *incoming_call, void *init_locality)
{
    line_handler *h = calloc(1, sizeof *h);
    h->registered = registered;
    h->unregistered = unregistered;
    h->destroyed = destroyed;
    h->incoming_call = incoming_call;
    h->init_locality = init_locality;
    return h;
}

void WebRTCLineHandlerInterop_Destructor(line_handler *h)
{
    pthread_mutex_lock(&lock);
    for (line *l = lines; l; l = l->next)
        if (l->handler == h) l->handler = NULL;
    pthread_mutex_unlock(&lock);
    free(h);
}

void *WebRTCLine_Constructor(const char *server, const char *proxy, const char *user, const char *auth_user,
                             const char *auth_pass, line_handler *handler)
{
    line *l = calloc(1, sizeof *l);
    l->server = dup(server);
    l->proxy = dup(proxy);
    l->user = dup(user);
    l->auth_user = dup(auth_user);
    l->handler = handler;
    pthread_mutex_lock(&lock);
    l->next = lines;
    lines = l;
    pthread_mutex_unlock(&lock);
    trace("Line %s server=%s proxy=%s authuser=%s", l->user, l->server, l->proxy, l->auth_user);
    return l;
}

void WebRTCLine_Register(line *l)
{
    trace("Register %s", l->user);
    if (!started)
    {
        if (l->handler) l->handler->unregistered(503);
        return;
    }
    l->registered = 1;
    char contact[512];
    snprintf(contact, sizeof contact, "sip:%s@%s:%d", l->user, sip_interface, sip_port);
    if (l->handler) l->handler->registered(contact);
}

void WebRTCLine_Unregister(line *l)
{
    trace("Unregister %s", l->user);
    l->registered = 0;
    if (l->handler) l->handler->unregistered(200);
}

void WebRTCLine_Destroy(line *l)
{
    trace("Destroy %s", l->user);
    l->registered = 0;
    if (l->handler) l->handler->destroyed();
}

void WebRTCLine_Destructor(line *l)
{
    pthread_mutex_lock(&lock);
    for (line **i = &lines; *i; i = &(*i)->next)
        if (*i == l) { *i = l->next; break; }
    pthread_mutex_unlock(&lock);
    free(l->server); free(l->proxy); free(l->user); free(l->auth_user);
    free(l);
}

/* Calls */

void *WebRTCEndpointHandlerInterop_Constructor(void *get_offer, void *get_answer, void *set_answer, void *hold, void *held,
                                               void *ended, void *request_failed, void *party_updated, void *message_arrived,
                                               void *message_failed, void *message_delivered, void *sip_chat_allowed,
                                               void *request_async_offer, void *request_async_answer, void *dialog_set_updated,
                                               void *established)
{
    endpoint_handler *h = calloc(1, sizeof *h);
    h->get_offer = get_offer;
    h->get_answer = get_answer;
    h->set_answer = set_answer;
    h->hold = hold;
    h->held = held;
    h->ended = ended;
    h->request_failed = request_failed;
    h->party_updated = party_updated;
    h->message_arrived = message_arrived;
    h->message_failed = message_failed;
    h->message_delivered = message_delivered;
    h->sip_chat_allowed = sip_chat_allowed;
    h->request_async_offer = request_async_offer;
    h->request_async_answer = request_async_answer;
    h->dialog_set_updated = dialog_set_updated;
    h->established = established;
    return h;
}

void WebRTCEndpointHandlerInterop_Destructor(endpoint_handler *h)
{
    pthread_mutex_lock(&lock);
    for (call *c = calls; c; c = c->next)
        if (c->listener == h) c->listener = NULL;
    pthread_mutex_unlock(&lock);
    free(h);
}

static call *new_call(endpoint_handler *listener)
{
    call *c = calloc(1, sizeof *c);
    c->listener = listener;
    pthread_mutex_lock(&lock);
    c->next = calls;
    calls = c;
    pthread_mutex_unlock(&lock);
    return c;
}

static line *registered_line(const char *user)
{
    pthread_mutex_lock(&lock);
    line *l = lines;
    while (l && !(l->registered && strcmp(l->user, S(user)) == 0)) l = l->next;
    pthread_mutex_unlock(&lock);
    return l;
}

void *WebRTCLine_MakeCall(line *l, endpoint_handler *listener, const char *sdp, const char *destination, const char *display_name,
                          const char *caller_id, const char *client_id, int is_local, const char *client_ip,
                          const char *pickup, const char *pickup_to, const char *pickup_to_display_name)
{
    call *c = new_call(listener);
    trace("MakeCall from=%s to=%s display=%s callerid=%s client=%s local=%d ip=%s pickup=%s pickup_to=%s pickup_to_display=%s",
          S(l->user), S(destination), S(display_name), S(caller_id), S(client_id), is_local, S(client_ip), S(pickup),
          S(pickup_to), S(pickup_to_display_name));
    if (!started) return c; /* not started: IsInitialized reads 0 */

    c->active = 1;
    snprintf(c->dialog_set_id, sizeof c->dialog_set_id, "ds-%d", next_id());
    if (listener) listener->dialog_set_updated(c->dialog_set_id);

    line *callee = registered_line(destination);
    if (!callee || !callee->handler) return c; /* no SIP server here: the call stays unanswered */

    call *d = new_call(NULL);
    d->active = 1;
    strcpy(d->dialog_set_id, c->dialog_set_id);
    d->peer = c;
    c->peer = d;
    callee->handler->init_locality(d, destination);
    callee->handler->incoming_call(d, destination, d->dialog_set_id, caller_id, display_name);
    if (alive(d) && d->active && d->listener)
        d->listener->request_async_answer(next_id(), S(sdp));
    return c;
}

void WebRTCEndPoint_setListener(call *c, endpoint_handler *listener) { c->listener = listener; }

void WebRTCEndPoint_setClientLocality(call *c, int is_local, const char *client_ip)
{
    trace("setClientLocality %s local=%d ip=%s", c->dialog_set_id, is_local, S(client_ip));
}

int WebRTCEndPoint_IsInitialized(call *c) { return c && c->active; }

int WebRTCEndPoint_hold(call *c)
{
    if (!c || !c->active) return 0;
    trace("hold %s", c->dialog_set_id);
    endpoint_handler *own = c->listener, *other = c->peer ? c->peer->listener : NULL;
    if (own) own->hold();
    if (other) other->held();
    return 1;
}

int WebRTCEndPoint_provideSDP(call *c, int transaction_id, int is_offer, const char *sdp)
{
    if (!c || !c->active) return 0;
    trace("provideSDP %s tid=%d offer=%d", c->dialog_set_id, transaction_id, is_offer);
    endpoint_handler *own = c->listener, *other = c->peer ? c->peer->listener : NULL;
    if (!other) return 1;
    if (is_offer)
        other->request_async_answer(next_id(), S(sdp));
    else
    {
        other->set_answer(S(sdp));
        other->established();
        if (own) own->established();
    }
    return 1;
}

int WebRTCEndPoint_sendDtmf(call *c, int dtmf)
{
    if (!c || !c->active) return 0;
    trace("sendDtmf %s %d", c->dialog_set_id, dtmf);
    return 1;
}

int WebRTCEndPoint_sendSMS(call *c, const char *text)
{
    if (!c || !c->active) return 0;
    trace("sendSMS %s %s", c->dialog_set_id, S(text));
    if (!allow_sms) return 0;
    int length = (int)strlen(S(text));
    endpoint_handler *own = c->listener, *other = c->peer ? c->peer->listener : NULL;
    if (other)
    {
        other->message_arrived(S(text), length);
        if (own) own->message_delivered(S(text), length);
    }
    else if (own)
        own->message_failed(S(text), length, 404);
    return 1;
}

int WebRTCEndPoint_terminate(call *c)
{
    if (!c || !c->active) return 0;
    trace("terminate %s", c->dialog_set_id);
    call *p = c->peer;
    endpoint_handler *own = c->listener, *other = NULL;
    c->active = 0;
    c->peer = NULL;
    if (p)
    {
        p->active = 0;
        p->peer = NULL;
        other = p->listener;
    }
    /* The handlers may free their calls when told: neither call is touched after this. */
    if (other) other->ended();
    if (own) own->ended();
    return 1;
}

void WebRTCEndPoint_Destructor(call *c)
{
    pthread_mutex_lock(&lock);
    for (call **i = &calls; *i; i = &(*i)->next)
        if (*i == c) { *i = c->next; break; }
    if (c->peer && c->peer->peer == c) c->peer->peer = NULL;
    pthread_mutex_unlock(&lock);
    free(c);
}
