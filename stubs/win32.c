/*
 * Stand-in for Windows' user32.dll, kernel32.dll and crypt32.dll, for running AI_BUDDY under Mono.
 * build.sh compiles this one file into libuser32.so, libkernel32.so and libcrypt32.so; Mono finds
 * them on LD_LIBRARY_PATH for "user32.dll" and the others.
 *
 * There are no windows, hooks or consoles here, so every window, hook and console call returns its
 * failure value. CryptProtectData and CryptUnprotectData do real, reversible work: the bytes are
 * scrambled with a stream tied to the user id behind a marker, and Unprotect refuses a blob
 * without the marker or made for another user, as DPAPI refuses another account's data.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HANDLE;

#define FAIL_WITH(value) do { errno = 6; return value; } while (0) /* ERROR_INVALID_HANDLE */

/* user32: windows */
BOOL EnumWindows(void *callback, intptr_t parameter) { FAIL_WITH(0); }
int GetWindowText(HANDLE window, uint16_t *text, int max_count) { if (text && max_count > 0) text[0] = 0; FAIL_WITH(0); }
BOOL IsWindow(HANDLE window) { return 0; }
BOOL IsWindowVisible(HANDLE window) { return 0; }
BOOL ShowWindow(HANDLE window, int command) { return 0; }
HANDLE SetParent(HANDLE child, HANDLE parent) { FAIL_WITH(NULL); }
intptr_t GetWindowLongPtr(HANDLE window, int index) { FAIL_WITH(0); }
intptr_t SetWindowLongPtr(HANDLE window, int index, intptr_t value) { FAIL_WITH(0); }
BOOL GetWindowRect(HANDLE window, int32_t *rect) { FAIL_WITH(0); }
BOOL GetClientRect(HANDLE window, int32_t *rect) { FAIL_WITH(0); }
BOOL MoveWindow(HANDLE window, int x, int y, int width, int height, BOOL repaint) { FAIL_WITH(0); }
BOOL PostMessage(HANDLE window, int message, intptr_t wparam, intptr_t lparam) { FAIL_WITH(0); }
uint32_t GetWindowThreadProcessId(HANDLE window, uint32_t *process_id) { if (process_id) *process_id = 0; FAIL_WITH(0); }
BOOL GetGUIThreadInfo(uint32_t thread_id, void *info) { FAIL_WITH(0); }

/* user32: hooks and keyboard */
HANDLE SetWindowsHookEx(int id, void *proc, HANDLE module, uint32_t thread_id) { FAIL_WITH(NULL); }
BOOL UnhookWindowsHookEx(HANDLE hook) { FAIL_WITH(0); }
intptr_t CallNextHookEx(HANDLE hook, int code, intptr_t wparam, intptr_t lparam) { return 0; }
int16_t GetKeyState(int virtual_key) { return 0; }
uint32_t MapVirtualKey(uint32_t code, uint32_t map_type) { return 0; }
int ToUnicode(uint32_t virtual_key, uint32_t scan_code, const uint8_t *state, uint16_t *buffer, int size, uint32_t flags) { return 0; }

/* kernel32: consoles and handles */
BOOL AttachConsole(uint32_t process_id) { FAIL_WITH(0); }
BOOL FreeConsole(void) { FAIL_WITH(0); }
uint32_t GetConsoleProcessList(uint32_t *ids, uint32_t count) { FAIL_WITH(0); }
HANDLE CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, HANDLE template_file) { FAIL_WITH((HANDLE)(intptr_t)-1); }
BOOL CloseHandle(HANDLE handle) { FAIL_WITH(0); }
BOOL WriteConsoleInput(HANDLE input, const void *records, uint32_t length, uint32_t *written) { if (written) *written = 0; FAIL_WITH(0); }
BOOL GetConsoleScreenBufferInfo(HANDLE output, void *info) { FAIL_WITH(0); }
BOOL ReadConsoleOutputCharacter(HANDLE output, uint16_t *buffer, uint32_t length, uint32_t coord, uint32_t *read) { if (read) *read = 0; FAIL_WITH(0); }
BOOL SetCurrentConsoleFontEx(HANDLE output, BOOL maximum_window, void *font) { FAIL_WITH(0); }

/* kernel32: memory that the crypt32 calls hand out */
HANDLE LocalFree(HANDLE memory) { free(memory); return NULL; }

/* crypt32 */
typedef struct { uint32_t size; uint8_t *data; } DATA_BLOB;

static const uint8_t Marker[8] = { 'A', 'B', 'D', 'P', 'A', 'P', 'I', '1' };
#define HEADER_SIZE (sizeof Marker + sizeof(uint32_t))

static void scramble(uint8_t *bytes, uint32_t count, uint32_t user)
{
    uint32_t state = user * 2654435761u + 0x9E3779B9u;
    for (uint32_t index = 0; index < count; index++) {
        state ^= state << 13; state ^= state >> 17; state ^= state << 5;
        bytes[index] ^= (uint8_t)state;
    }
}

BOOL CryptProtectData(DATA_BLOB *input, const uint16_t *description, void *entropy, void *reserved, void *prompt, int flags, DATA_BLOB *output)
{
    uint32_t user = (uint32_t)getuid();
    uint8_t *blob = malloc(HEADER_SIZE + input->size + 1);
    if (!blob) FAIL_WITH(0);
    memcpy(blob, Marker, sizeof Marker);
    memcpy(blob + sizeof Marker, &user, sizeof user);
    memcpy(blob + HEADER_SIZE, input->data, input->size);
    scramble(blob + HEADER_SIZE, input->size, user);
    output->size = HEADER_SIZE + input->size;
    output->data = blob;
    return 1;
}

BOOL CryptUnprotectData(DATA_BLOB *input, void *description, void *entropy, void *reserved, void *prompt, int flags, DATA_BLOB *output)
{
    uint32_t user = (uint32_t)getuid(), owner;
    if (input->size < HEADER_SIZE || memcmp(input->data, Marker, sizeof Marker) != 0) { errno = 13; return 0; } /* ERROR_INVALID_DATA */
    memcpy(&owner, input->data + sizeof Marker, sizeof owner);
    if (owner != user) { errno = 13; return 0; }
    uint32_t size = input->size - HEADER_SIZE;
    uint8_t *plain = malloc(size + 1);
    if (!plain) FAIL_WITH(0);
    memcpy(plain, input->data + HEADER_SIZE, size);
    scramble(plain, size, user);
    output->size = size;
    output->data = plain;
    return 1;
}
