/*
 * Wraps a native recording library behind boolean and string results; a native return code of zero
 * means success for start and stop, and any nonzero value means recording for IsRecording.
 */
using System;
using System.Runtime.InteropServices;

namespace ScreenRecorder;

internal static class NativeRecorder
{
    public enum Status { Ready = 0, Recording = 1, Saving = 2, Saved = 3, Error = 4 }

    private const string Dll = "ScreenRecorderCore.dll";

    /// <summary>
    /// Unicode marshals the path as UTF-16, so non-ASCII folder names reach the native side
    /// unchanged.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int SR_StartRecording(string outputFilePath);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SR_StopRecording();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SR_IsRecording();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SR_GetStatus();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern void SR_GetLastErrorMessage([Out] char[] buffer, int bufferChars);

    public static bool StartRecording(string outputFilePath) => SR_StartRecording(outputFilePath) == 0;

    public static bool StopRecording() => SR_StopRecording() == 0;

    public static bool IsRecording() => SR_IsRecording() != 0;

    public static Status GetStatus() => (Status)SR_GetStatus();

    public static string GetLastErrorMessage()
    {
        // Error text is limited to 512 characters; it ends at the first NUL, or at the full buffer
        // if there is no NUL.
        var buf = new char[512];
        SR_GetLastErrorMessage(buf, buf.Length);
        var len = Array.IndexOf(buf, '\0');
        return new string(buf, 0, len < 0 ? buf.Length : len);
    }
}
