using System.Diagnostics;
using System.Reflection;
using UI.Views;
using Xunit;

namespace Tests;

/// <summary>
/// The clip context menu asks user32's GetAsyncKeyState whether Ctrl and Shift are held (they add the reprocess
/// actions); on Linux the native stand-in reads the X11 key state, which xdotool sets on the test's display.
/// </summary>
public sealed class NativeKeyStateTests
{
    [Fact]
    public void ReprocessModifiers_AreHeld_OnlyWhileCtrlAndShiftAreDown()
    {
        var held = typeof(ClipViewerView).GetMethod("AreReprocessModifiersHeld", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.False((bool)held.Invoke(null, null)!);
        Xdotool("keydown", "ctrl");
        try
        {
            Assert.False((bool)held.Invoke(null, null)!);
            Xdotool("keydown", "shift");
            Assert.True((bool)held.Invoke(null, null)!);
        }
        finally
        {
            Xdotool("keyup", "ctrl", "shift");
        }
    }

    private static void Xdotool(params string[] arguments)
    {
        using var process = Process.Start("xdotool", arguments)!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
