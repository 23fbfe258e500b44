/* Stand-in for WinSparkle.dll, the update checker. There is no update server here: a check reads
 * the appcast file named by BRIDGE_STUB_APPCAST, takes its item's sparkle:version and enclosure
 * url (a local installer), and compares the version with the one the app gave. A newer one is
 * announced, then offered to the app's installer callback; when the app does not take it, the
 * stand-in runs it and asks the app to shut down. Checks run on a thread of their own. */

#include <pthread.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int (*int_callback)(void);
typedef void (*void_callback)(void);
typedef int (*installer_callback)(const uint16_t *path);

extern char **environ;

static char appcast_url[1024], public_key[128], app_version[64];
static int automatic_checks, check_interval;
static int_callback can_shutdown;
static void_callback shutdown_request, did_find_update, did_not_find_update, error_callback;
static installer_callback run_installer;

void win_sparkle_set_appcast_url(const char *url) { snprintf(appcast_url, sizeof appcast_url, "%s", url); }
void win_sparkle_set_automatic_check_for_updates(int state) { automatic_checks = state; }
void win_sparkle_set_update_check_interval(int seconds) { check_interval = seconds; }
void win_sparkle_set_can_shutdown_callback(int_callback cb) { can_shutdown = cb; }
void win_sparkle_set_shutdown_request_callback(void_callback cb) { shutdown_request = cb; }
void win_sparkle_set_did_find_update_callback(void_callback cb) { did_find_update = cb; }
void win_sparkle_set_did_not_find_update_callback(void_callback cb) { did_not_find_update = cb; }
void win_sparkle_set_error_callback(void_callback cb) { error_callback = cb; }
void win_sparkle_set_user_run_installer_callback(installer_callback cb) { run_installer = cb; }
void win_sparkle_cleanup(void) {}

/* 1 for the Base64 of a 32-byte key, else 0. */
int win_sparkle_set_eddsa_public_key(const char *key)
{
    size_t n = strlen(key);
    if (n != 44 || key[43] != '=' || key[42] == '=') return 0;
    for (size_t i = 0; i < 43; i++)
        if (!strchr("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/", key[i])) return 0;
    snprintf(public_key, sizeof public_key, "%s", key);
    return 1;
}

/* The app details come as UTF-16; the version is kept as ASCII. */
void win_sparkle_set_app_details(const uint16_t *company, const uint16_t *app, const uint16_t *version)
{
    (void)company; (void)app;
    size_t i = 0;
    for (; version[i] && i < sizeof app_version - 1; i++) app_version[i] = (char)version[i];
    app_version[i] = 0;
}

/* The value of attr="..." after the first place the tag stands, into out. */
static int attribute(const char *xml, const char *tag, const char *attr, char *out, size_t size)
{
    const char *at = strstr(xml, tag);
    if (!at) return 0;
    char pattern[64];
    snprintf(pattern, sizeof pattern, "%s=\"", attr);
    const char *start = strstr(at, pattern);
    if (!start) return 0;
    start += strlen(pattern);
    const char *end = strchr(start, '"');
    if (!end || (size_t)(end - start) >= size) return 0;
    memcpy(out, start, end - start);
    out[end - start] = 0;
    return 1;
}

/* Dotted versions compared number by number: <0, 0, >0. */
static int compare_versions(const char *a, const char *b)
{
    while (*a || *b) {
        long x = strtol(a, (char **)&a, 10), y = strtol(b, (char **)&b, 10);
        if (x != y) return x < y ? -1 : 1;
        if (*a == '.') a++; else if (*a) break;
        if (*b == '.') b++; else if (*b) break;
    }
    return 0;
}

static void *check(void *unused)
{
    (void)unused;
    const char *feed = getenv("BRIDGE_STUB_APPCAST");
    FILE *file = feed ? fopen(feed, "r") : NULL;
    char xml[65536], version[64], url[1024];
    size_t n = file ? fread(xml, 1, sizeof xml - 1, file) : 0;
    if (file) fclose(file);
    xml[n] = 0;
    if (!n || !attribute(xml, "<enclosure", "sparkle:version", version, sizeof version)
           || !attribute(xml, "<enclosure", "url", url, sizeof url)) {
        if (error_callback) error_callback();
        return NULL;
    }
    if (compare_versions(version, app_version) <= 0) {
        if (did_not_find_update) did_not_find_update();
        return NULL;
    }
    if (did_find_update) did_find_update();

    const char *path = strncmp(url, "file://", 7) == 0 ? url + 7 : url;
    uint16_t wide[1024];
    size_t i = 0;
    for (; path[i] && i < 1023; i++) wide[i] = (unsigned char)path[i];
    wide[i] = 0;
    if (run_installer && run_installer(wide) != 0) return NULL; /* the app holds it */
    if (can_shutdown && !can_shutdown()) return NULL;

    pid_t pid;
    char *argv[] = { (char *)path, NULL };
    if (posix_spawn(&pid, path, NULL, NULL, argv, environ) != 0) {
        if (error_callback) error_callback();
        return NULL;
    }
    if (shutdown_request) shutdown_request();
    return NULL;
}

static void start_check(void)
{
    pthread_t thread;
    if (pthread_create(&thread, NULL, check, NULL) == 0) pthread_detach(thread);
}

void win_sparkle_init(void) { if (automatic_checks) start_check(); }
void win_sparkle_check_update_with_ui(void) { start_check(); }
void win_sparkle_check_update_without_ui(void) { start_check(); }
