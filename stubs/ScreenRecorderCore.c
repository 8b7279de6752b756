/*
 * A stand-in for the native recording engine ScreenRecorderCore.dll, for Linux. It is not the
 * engine: it records the X display named by DISPLAY through Debian's ffmpeg, so that
 * src/NativeRecorder.cs can run for real. It is built with cc -shared -fPIC into a file named
 * exactly ScreenRecorderCore.dll, which .NET on Linux loads from the program's folder.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <uchar.h>
#include <unistd.h>

extern char **environ;

/* The codes of NativeRecorder.Status, which casts them unchecked. */
enum { STATUS_READY = 0, STATUS_RECORDING = 1, STATUS_SAVING = 2, STATUS_SAVED = 3, STATUS_ERROR = 4 };

static int status = STATUS_READY;
static char last_error[256];

/* The running ffmpeg, and the pipe to its stdin that asks it to finish. The pid stays set until
 * a stop, even when ffmpeg ended by itself, so that the stop reports how it ended. */
static pid_t child;
static int child_stdin = -1;
static int child_ended;
static int child_wait_status;

static int fail(int new_status, const char *message)
{
    snprintf(last_error, sizeof last_error, "%s", message);
    if (new_status >= 0)
        status = new_status;
    return 1;
}

/* .NET hands strings over as UTF-16; ffmpeg takes its file name in UTF-8. */
static char *to_utf8(const char16_t *text)
{
    size_t units = 0;
    while (text[units])
        units++;
    size_t in_left = units * sizeof(char16_t), out_left = units * 3 + 1;
    char *result = calloc(out_left, 1), *in = (char *)text, *out = result;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    if (result == NULL || cd == (iconv_t)-1 || iconv(cd, &in, &in_left, &out, &out_left) == (size_t)-1) {
        free(result);
        result = NULL;
    }
    if (cd != (iconv_t)-1)
        iconv_close(cd);
    return result;
}

int SR_IsRecording(void)
{
    // An ffmpeg that ended by itself is reaped here and its exit status kept for the stop.
    if (child > 0 && !child_ended && waitpid(child, &child_wait_status, WNOHANG) == child)
        child_ended = 1;
    return child > 0 && !child_ended;
}

int SR_StartRecording(const char16_t *outputFilePath)
{
    if (SR_IsRecording())
        return fail(-1, "A recording is already running.");

    const char *display = getenv("DISPLAY");
    char *path = to_utf8(outputFilePath);
    if (path == NULL)
        return fail(STATUS_ERROR, "The output file path is not valid UTF-16.");

    // ffmpeg reads its commands from this pipe; a q on it finishes the file.
    int fds[2];
    if (pipe2(fds, O_CLOEXEC) != 0) {
        free(path);
        return fail(STATUS_ERROR, strerror(errno));
    }
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_adddup2(&actions, fds[0], STDIN_FILENO);
    char *argv[] = { "ffmpeg", "-loglevel", "error", "-y", "-f", "x11grab", "-i",
                     (char *)(display ? display : ""), "-c:v", "libx264", "-pix_fmt", "yuv420p",
                     path, NULL };
    int error = posix_spawnp(&child, "ffmpeg", &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    close(fds[0]);
    free(path);
    if (error != 0) {
        close(fds[1]);
        child = 0;
        char message[200];
        snprintf(message, sizeof message, "ffmpeg could not be started: %s", strerror(error));
        return fail(STATUS_ERROR, message);
    }

    child_stdin = fds[1];
    child_ended = 0;
    status = STATUS_RECORDING;
    return 0;
}

int SR_StopRecording(void)
{
    if (child <= 0)
        return fail(-1, "Nothing is recording.");

    status = STATUS_SAVING;
    // SIGINT would finish the file too, but ffmpeg then exits 255; a q lets it exit 0. A write
    // that fails means ffmpeg has just ended, and the wait below tells how.
    if (SR_IsRecording())
        (void)write(child_stdin, "q", 1);
    close(child_stdin);
    child_stdin = -1;
    if (!child_ended)
        waitpid(child, &child_wait_status, 0);
    child = 0;

    if (WIFEXITED(child_wait_status) && WEXITSTATUS(child_wait_status) == 0) {
        status = STATUS_SAVED;
        return 0;
    }
    char message[200];
    if (WIFEXITED(child_wait_status))
        snprintf(message, sizeof message, "ffmpeg did not finish the file: it exited with status %d.",
                 WEXITSTATUS(child_wait_status));
    else
        snprintf(message, sizeof message, "ffmpeg did not finish the file: it ended on signal %d.",
                 WTERMSIG(child_wait_status));
    return fail(STATUS_ERROR, message);
}

int SR_GetStatus(void)
{
    return status;
}

void SR_GetLastErrorMessage(char16_t *buffer, int bufferChars)
{
    if (buffer == NULL || bufferChars <= 0)
        return;
    // The messages are ASCII, so each byte is one UTF-16 unit.
    int i = 0;
    for (; i < bufferChars - 1 && last_error[i]; i++)
        buffer[i] = (unsigned char)last_error[i];
    buffer[i] = 0;
}
