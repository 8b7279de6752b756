using System;
using System.IO;
using System.Threading;
using Xunit;

namespace ScreenRecorder.Tests;

// The engine holds one recording at a time, so these tests share one class and run in turn.
public class NativeRecorderTests
{
    private static string TempVideo() => Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.mp4");

    [Fact]
    public void RecordsTheDisplayIntoTheFile()
    {
        var file = TempVideo();
        try
        {
            Assert.True(NativeRecorder.StartRecording(file));
            Assert.True(NativeRecorder.IsRecording());
            Assert.Equal(NativeRecorder.Status.Recording, NativeRecorder.GetStatus());

            Thread.Sleep(1000);

            Assert.True(NativeRecorder.StopRecording(), NativeRecorder.GetLastErrorMessage());
            Assert.Equal(NativeRecorder.Status.Saved, NativeRecorder.GetStatus());
            Assert.False(NativeRecorder.IsRecording());
            Assert.True(new FileInfo(file).Length > 0);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void RefusesASecondStartAndAStopWithNothingRecording()
    {
        Assert.False(NativeRecorder.StopRecording());
        Assert.Equal("Nothing is recording.", NativeRecorder.GetLastErrorMessage());

        var file = TempVideo();
        try
        {
            Assert.True(NativeRecorder.StartRecording(file));
            Assert.False(NativeRecorder.StartRecording(TempVideo()));
            Assert.Equal("A recording is already running.", NativeRecorder.GetLastErrorMessage());
            // A refused call leaves the recording as it was.
            Assert.Equal(NativeRecorder.Status.Recording, NativeRecorder.GetStatus());
            Assert.True(NativeRecorder.StopRecording(), NativeRecorder.GetLastErrorMessage());
        }
        finally
        {
            File.Delete(file);
        }
    }

    // The window's timer shows a recording that the engine ended by itself as stopped, and the
    // stop that follows reports why.
    [Fact]
    public void ReportsARecordingThatEndedByItself()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "missing.mp4");

        Assert.True(NativeRecorder.StartRecording(file));
        for (var i = 0; i < 100 && NativeRecorder.IsRecording(); i++)
            Thread.Sleep(100);

        Assert.False(NativeRecorder.IsRecording());
        Assert.False(NativeRecorder.StopRecording());
        Assert.StartsWith("ffmpeg did not finish the file", NativeRecorder.GetLastErrorMessage());
        Assert.Equal(NativeRecorder.Status.Error, NativeRecorder.GetStatus());
    }
}
