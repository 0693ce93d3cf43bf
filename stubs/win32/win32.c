/* Stand-in for the Windows DLLs user32, kernel32, shell32, shlwapi and wininet, which these
   machines lack. It exports just the entry points that Win32API/Win32API.cs declares,
   with the parameter layouts declared there, as one library (libwin32.so), so that a handle one
   DLL gives is known to the others; Win32API.dll.config maps the five DLL names to it for Mono.
   The desktop's windows come from the text file that the environment variable
   WIN32_STUB_WINDOWS names, one window a line:
       handle parent style exstyle icon title
   (numbers in decimal or 0x hex, parent 0 for a top-level window). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <netdb.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HANDLE;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;

/* ---- user32: windows ---- */

#define DESKTOP 0x10010
#define MAXWIN 64
#define WS_MINIMIZE 0x20000000u
#define WS_VISIBLE 0x10000000u
#define WS_DISABLED 0x08000000u
#define WS_MAXIMIZE 0x01000000u

typedef struct { uintptr_t hwnd, parent; uint32_t style, exstyle; uintptr_t icon; char title[256]; } WINDOW;

/* Reads the window file anew on every call, so that a change to it shows at once. */
static int read_windows(WINDOW *w)
{
   const char *path = getenv("WIN32_STUB_WINDOWS");
   FILE *f = path ? fopen(path, "r") : NULL;
   char line[512], *p;
   int n = 0;
   if (!f)
      return 0;
   while (n < MAXWIN && fgets(line, sizeof line, f)) {
      w[n].hwnd = strtoull(line, &p, 0);
      w[n].parent = strtoull(p, &p, 0);
      w[n].style = strtoul(p, &p, 0);
      w[n].exstyle = strtoul(p, &p, 0);
      w[n].icon = strtoull(p, &p, 0);
      p += strspn(p, " \t");
      p[strcspn(p, "\r\n")] = 0;
      snprintf(w[n].title, sizeof w[n].title, "%s", p);
      if (w[n].hwnd)
         n++;
   }
   fclose(f);
   return n;
}

static int find_window(HANDLE h, WINDOW *out)
{
   WINDOW w[MAXWIN];
   int n = read_windows(w);
   for (int i = 0; i < n; i++)
      if (w[i].hwnd == (uintptr_t)h) {
         *out = w[i];
         return 1;
      }
   return 0;
}

static uint32_t style_of(HANDLE h)
{
   WINDOW w;
   return find_window(h, &w) ? w.style : 0;
}

HANDLE GetDesktopWindow(void) { return (HANDLE)DESKTOP; }
BOOL IsWindowVisible(HANDLE h) { return (style_of(h) & WS_VISIBLE) != 0; }
BOOL IsZoomed(HANDLE h) { return (style_of(h) & WS_MAXIMIZE) != 0; }
BOOL IsIconic(HANDLE h) { return (style_of(h) & WS_MINIMIZE) != 0; }

BOOL IsWindowEnabled(HANDLE h)
{
   WINDOW w;
   return find_window(h, &w) && !(w.style & WS_DISABLED);
}

/* GCL_HICON (-14) and GCL_HICONSM (-34) give the window's icon. */
uint32_t GetClassLong(HANDLE h, int index)
{
   WINDOW w;
   return find_window(h, &w) && (index == -14 || index == -34) ? (uint32_t)w.icon : 0;
}

typedef BOOL (*WNDENUMPROC)(HANDLE, int);

BOOL EnumWindows(WNDENUMPROC proc, int param)
{
   WINDOW w[MAXWIN];
   int n = read_windows(w);
   for (int i = 0; i < n; i++)
      if (!w[i].parent && !proc((HANDLE)w[i].hwnd, param))
         return 0;
   return 1;
}

/* Calls back for each descendant of parent (the desktop's are all windows), in file order. */
BOOL EnumChildWindows(HANDLE parent, WNDENUMPROC proc, int param)
{
   WINDOW w[MAXWIN];
   int n = read_windows(w);
   uintptr_t top = (uintptr_t)parent == DESKTOP ? 0 : (uintptr_t)parent;
   for (int i = 0; i < n; i++) {
      uintptr_t up = w[i].parent;
      for (int depth = 0; depth < n && up != top && up; depth++) {
         int j = 0;
         while (j < n && w[j].hwnd != up)
            j++;
         up = j < n ? w[j].parent : 0;
      }
      if (up == top && !proc((HANDLE)w[i].hwnd, param))
         break;
   }
   return 1;
}

int GetWindowTextLength(HANDLE h)
{
   WINDOW w;
   return find_window(h, &w) ? (int)strlen(w.title) : 0;
}

int GetWindowText(HANDLE h, char *text, int max)
{
   WINDOW w;
   int len;
   if (max <= 0 || !find_window(h, &w))
      return 0;
   len = strlen(w.title) < (size_t)max ? (int)strlen(w.title) : max - 1;
   memcpy(text, w.title, len);
   text[len] = 0;
   return len;
}

/* The layout that Win32API.cs declares. */
typedef struct {
   uint32_t cbSize;
   int32_t rcWindow[4], rcClient[4];
   uint32_t dwStyle, dwExStyle, dwWindowStatus, cxWindowBorders, cyWindowBorders;
   uint16_t atomWindowType, wCreatorVersion;
} WINDOWINFO;

/* Fails unless the caller has set cbSize, as the native call asks. */
BOOL GetWindowInfo(HANDLE h, WINDOWINFO *info)
{
   WINDOW w;
   if (info->cbSize != sizeof *info || !find_window(h, &w))
      return 0;
   memset(info, 0, sizeof *info);
   info->cbSize = sizeof *info;
   info->dwStyle = w.style;
   info->dwExStyle = w.exstyle;
   return 1;
}

/* ---- user32: messages, one queue ---- */

#define WM_QUIT 0x0012
#define WM_GETICON 0x007F
#define MAXMSG 1024

typedef struct { HANDLE hwnd; uint32_t message; uintptr_t wParam, lParam; uint32_t time; int32_t x, y; } MSG;

static MSG queue[MAXMSG];
static int queued;

static BOOL post(HANDLE h, uint32_t message, uintptr_t wParam, uintptr_t lParam)
{
   struct timespec now;
   BOOL ok;
   clock_gettime(CLOCK_MONOTONIC, &now);
   pthread_mutex_lock(&lock);
   ok = queued < MAXMSG;
   if (ok) {
      MSG m = { h, message, wParam, lParam, (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000), 0, 0 };
      queue[queued++] = m;
      pthread_cond_broadcast(&posted);
   }
   pthread_mutex_unlock(&lock);
   return ok;
}

BOOL PostMessage(HANDLE h, uint32_t message, uintptr_t wParam, uintptr_t lParam)
{
   WINDOW w;
   return (!h || find_window(h, &w)) && post(h, message, wParam, lParam);
}

/* Takes the oldest message for h (any, when h is 0) within min..max (any, when both are 0);
   -1 when h is no window. */
int GetMessage(MSG *msg, HANDLE h, uint32_t min, uint32_t max)
{
   WINDOW w;
   if (h && !find_window(h, &w))
      return -1;
   pthread_mutex_lock(&lock);
   for (;;) {
      for (int i = 0; i < queued; i++) {
         MSG *m = &queue[i];
         if ((h && m->hwnd != h) || ((min || max) && (m->message < min || m->message > max)))
            continue;
         *msg = *m;
         memmove(m, m + 1, (queued - i - 1) * sizeof *m);
         queued--;
         pthread_mutex_unlock(&lock);
         return msg->message != WM_QUIT;
      }
      pthread_cond_wait(&posted, &lock);
   }
}

BOOL WaitMessage(void)
{
   pthread_mutex_lock(&lock);
   while (!queued)
      pthread_cond_wait(&posted, &lock);
   pthread_mutex_unlock(&lock);
   return 1;
}

typedef void (*SENDASYNCPROC)(HANDLE, uint32_t, HANDLE, HANDLE);

/* The window's reply goes to the callback at once: its icon for WM_GETICON, else 0. */
BOOL SendMessageCallback(HANDLE h, uint32_t message, uint32_t wParam, uint32_t lParam, SENDASYNCPROC callback, HANDLE data)
{
   WINDOW w;
   if (!find_window(h, &w))
      return 0;
   callback(h, message, data, (HANDLE)(message == WM_GETICON && wParam <= 2 ? w.icon : 0));
   return 1;
}

int32_t BroadcastSystemMessage(uint32_t flags, uint32_t *recipients, uint32_t message, uint32_t wParam, uint32_t lParam)
{
   WINDOW w[MAXWIN];
   int n = read_windows(w);
   for (int i = 0; i < n; i++)
      if (!w[i].parent)
         post((HANDLE)w[i].hwnd, message, wParam, lParam);
   return 1;
}

/* ---- kernel32 and shlwapi: shell strings ---- */

/* Replaces each %NAME% with the environment's value; an unknown name stays as written. */
int ExpandEnvironmentStrings(const char *src, char *dest, int size)
{
   char *out;
   size_t len;
   FILE *m = open_memstream(&out, &len);
   while (*src) {
      const char *end = *src == '%' ? strchr(src + 1, '%') : NULL;
      char *name = end ? strndup(src + 1, end - src - 1) : NULL;
      const char *value = name ? getenv(name) : NULL;
      if (value)
         fputs(value, m);
      else
         fwrite(src, 1, end ? (size_t)(end - src + 1) : 1, m);
      src = end ? end + 1 : src + 1;
      free(name);
   }
   fclose(m);
   if ((size_t)size > len)
      memcpy(dest, out, len + 1);
   free(out);
   return (int)len + 1;
}

/* Cuts the arguments, and the blanks before them, after a path; a quoted path is kept whole. */
void PathRemoveArgs(char *path)
{
   int quoted = 0;
   for (; *path; path++)
      if (*path == '"')
         quoted = !quoted;
      else if (*path == ' ' && !quoted) {
         *path = 0;
         return;
      }
}

/* ---- shell32 and user32: icons and images, one handle table ---- */

enum { FREE, BITMAP, ICON, CURSOR, INTERNET };
#define HANDLE_BASE 0x4000
#define MAXHANDLE 4096

static char handles[MAXHANDLE];

static int new_handle(int kind)
{
   int i = 0;
   pthread_mutex_lock(&lock);
   while (i < MAXHANDLE && handles[i])
      i++;
   if (i < MAXHANDLE)
      handles[i] = kind;
   pthread_mutex_unlock(&lock);
   return i < MAXHANDLE ? HANDLE_BASE + i : 0;
}

BOOL DestroyIcon(HANDLE h)
{
   uintptr_t i = (uintptr_t)h - HANDLE_BASE;
   BOOL ok;
   pthread_mutex_lock(&lock);
   ok = i < MAXHANDLE && (handles[i] == ICON || handles[i] == CURSOR);
   if (ok)
      handles[i] = FREE;
   pthread_mutex_unlock(&lock);
   return ok;
}

/* The number of images in an .ico (type 1) or .cur (type 2) file, or -1 when it is none. */
static int image_count(const char *path, int type)
{
   unsigned char head[6] = { 0 };
   FILE *f = fopen(path, "rb");
   int count = -1;
   if (!f)
      return -1;
   if (fread(head, 1, 6, f) == 6 && !head[0] && !head[1] && head[2] == type && !head[3]) {
      count = head[4] | head[5] << 8;
      fseek(f, 0, SEEK_END);
      if (count == 0 || ftell(f) < 6 + 16L * count)
         count = -1;
   }
   fclose(f);
   return count;
}

/* Index -1 gives the number of icons in the file. */
HANDLE ExtractIcon(HANDLE instance, const char *file, int index)
{
   int count = image_count(file, 1);
   if (index == -1)
      return (HANDLE)(intptr_t)(count < 0 ? 0 : count);
   return (HANDLE)(intptr_t)(index >= 0 && index < count ? new_handle(ICON) : 0);
}

HANDLE ExtractIconEx(const char *file, int index, HANDLE *large, HANDLE *small, uint32_t n)
{
   int count = image_count(file, 1), done = 0;
   for (; done < (int)n && index >= 0 && index + done < count; done++) {
      large[done] = (HANDLE)(intptr_t)new_handle(ICON);
      small[done] = (HANDLE)(intptr_t)new_handle(ICON);
   }
   return (HANDLE)(intptr_t)done;
}

uint32_t PrivateExtractIcons(const char *file, int index, int cx, int cy, HANDLE *icons, uint32_t *ids, uint32_t n, uint32_t flags)
{
   int count = image_count(file, 1);
   uint32_t done = 0;
   for (; done < n && index >= 0 && index + (int)done < count; done++) {
      icons[done] = (HANDLE)(intptr_t)new_handle(ICON);
      ids[done] = 0;
   }
   return done;
}

/* Only LR_LOADFROMFILE (0x10): a .bmp for IMAGE_BITMAP (0), an .ico for IMAGE_ICON (1), a .cur
   for IMAGE_CURSOR (2). */
int LoadImageA(int instance, const char *name, int type, int cx, int cy, int load)
{
   char magic[2];
   FILE *f;
   int bitmap;
   if (!(load & 0x10) || type < 0 || type > 2)
      return 0;
   if (type)
      return image_count(name, type) > 0 ? new_handle(type == 1 ? ICON : CURSOR) : 0;
   f = fopen(name, "rb");
   bitmap = f && fread(magic, 1, 2, f) == 2 && !memcmp(magic, "BM", 2);
   if (f)
      fclose(f);
   return bitmap ? new_handle(BITMAP) : 0;
}

/* The predefined icons IDI_APPLICATION (32512) to IDI_SHIELD (32518). */
HANDLE LoadIcon(HANDLE instance, HANDLE name)
{
   uintptr_t id = (uintptr_t)name;
   return (HANDLE)(intptr_t)(!instance && id >= 32512 && id <= 32518 ? new_handle(ICON) : 0);
}

/* ---- kernel32: libraries ---- */

/* An x.dll name is also tried as libx.so; a failed load leaves ERROR_MOD_NOT_FOUND (126). */
HANDLE LoadLibraryEx(const char *name, HANDLE file, uint32_t flags)
{
   size_t n = name ? strlen(name) : 0;
   void *h = name ? dlopen(name, RTLD_NOW) : NULL;
   if (!h && n > 4 && !strcasecmp(name + n - 4, ".dll")) {
      const char *base = strrchr(name, '/') ? strrchr(name, '/') + 1 : name;
      char so[n + 8];
      snprintf(so, sizeof so, "%.*slib%.*s.so", (int)(base - name), name, (int)(name + n - 4 - base), base);
      h = dlopen(so, RTLD_NOW);
   }
   if (!h)
      errno = 126;
   return h;
}

HANDLE LoadLibrary(const char *name) { return LoadLibraryEx(name, NULL, 0); }
BOOL FreeLibrary(HANDLE h) { return h && !dlclose(h); }

/* ---- wininet ---- */

HANDLE InternetOpenA(const char *agent, int access, const char *proxy, const char *bypass, int flags)
{
   return (HANDLE)(intptr_t)new_handle(INTERNET);
}

/* True when a TCP connection to the URL's host and port (else the scheme's default) opens. */
int InternetCheckConnectionA(const char *url, int flags, int reserved)
{
   const char *start = url ? strstr(url, "://") : NULL;
   char host[256], *port;
   struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *found, *a;
   int ok = 0;
   if (!start)
      return 0;
   snprintf(host, sizeof host, "%.*s", (int)strcspn(start + 3, "/?#"), start + 3);
   port = strrchr(host, ':');
   if (port)
      *port++ = 0;
   else
      port = !strncasecmp(url, "https:", 6) ? "443" : !strncasecmp(url, "ftp:", 4) ? "21" : "80";
   if (getaddrinfo(host, port, &hints, &found))
      return 0;
   for (a = found; a && !ok; a = a->ai_next) {
      int s = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
      ok = s >= 0 && !connect(s, a->ai_addr, a->ai_addrlen);
      if (s >= 0)
         close(s);
   }
   freeaddrinfo(found);
   return ok;
}

/* Percent-encodes what a URL may not hold. On success *length is the length written; when the
   buffer is too small, the length needed with its NUL. */
int InternetCanonicalizeUrlA(const char *url, char *buffer, uint32_t *length, int flags)
{
   char *out;
   size_t len;
   FILE *m = open_memstream(&out, &len);
   int ok;
   for (const unsigned char *p = (const unsigned char *)url; *p; p++)
      if (*p <= ' ' || *p >= 0x7f || strchr("\"<>\\^`{|}", *p))
         fprintf(m, "%%%02X", *p);
      else
         fputc(*p, m);
   fclose(m);
   ok = len < *length;
   if (ok)
      memcpy(buffer, out, len + 1);
   *length = ok ? len : len + 1;
   free(out);
   return ok;
}

/* There is no modem to dial: these succeed. */
int InternetAttemptConnect(int reserved) { return 0; }
int InternetAutodial(int flags, int parent) { return 1; }
int InternetAutodialHangup(int reserved) { return 1; }
