/* Stand-in for the Windows DLLs that the programs call through DllImport: user32 (FindWindow),
 * shell32 (SHAppBarMessage), kernel32 (AttachConsole, FreeConsole) and WinSparkle (update
 * checks). Built into libuser32.so, libshell32.so, libkernel32.so and libWinSparkle.so beside
 * each exe. It answers as a desktop with no taskbar and an attached console would; the WinSparkle
 * part keeps what it is given and, on a check with UI, prints what it would check. */
#include <stdio.h>
#include <stdint.h>

void *FindWindow(const uint16_t *className, const uint16_t *windowName) { return 0; }
void *FindWindowW(const uint16_t *className, const uint16_t *windowName) { return 0; }
void *SHAppBarMessage(uint32_t message, void *data) { return 0; }
int AttachConsole(int processId) { return 1; }
int FreeConsole(void) { return 1; }

static char company[256], app[256], version[256], appcast[1024], state[2048];
static int automatic = -1, initialized, checks;

static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < size; i++)
        out[i] = wide[i] < 128 ? (char)wide[i] : '?';
    out[i] = 0;
}

void win_sparkle_set_app_details(const uint16_t *c, const uint16_t *a, const uint16_t *v)
{
    narrow(c, company, sizeof company);
    narrow(a, app, sizeof app);
    narrow(v, version, sizeof version);
}

void win_sparkle_set_appcast_url(const char *url) { snprintf(appcast, sizeof appcast, "%s", url); }
void win_sparkle_set_automatic_check_for_updates(int state) { automatic = state; }
void win_sparkle_init(void) { initialized = 1; }

/* What it was given, as one line; the tests read it. */
const char *win_sparkle_stub_state(void)
{
    snprintf(state, sizeof state, "app=%s version=%s appcast=%s automatic=%d initialized=%d checks=%d",
             app, version, appcast, automatic, initialized, checks);
    return state;
}

void win_sparkle_check_update_with_ui(void)
{
    checks++;
    printf("WinSparkle: checking for updates of %s\n", win_sparkle_stub_state());
    fflush(stdout);
}
