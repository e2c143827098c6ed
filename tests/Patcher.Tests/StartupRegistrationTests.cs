/*
 * Exercises StartupRegistration against the real HKCU Run key, so these tests change the current
 * user's registry and remove the values they create.
 */
using Microsoft.Win32;
using Patcher.Services;
using Xunit;

namespace Patcher.Tests;

public class StartupRegistrationTests
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [Fact]
    public void SetEnabled_AddsAndRemovesThisInstallsEntry()
    {
        Assert.True(StartupRegistration.SetEnabled(true));
        Assert.True(StartupRegistration.IsEnabled());

        Assert.True(StartupRegistration.SetEnabled(false));
        Assert.False(StartupRegistration.IsEnabled());
    }

    [Fact]
    public void RemoveStaleEntries_DropsOtherInstallsWhoseExeIsGone()
    {
        using var dir = new TempDir();
        var livingExe = dir.Write("Patcher.exe", "x");
        // GUID suffixes keep these value names apart from real entries and from other runs.
        var stale = "SeldatiaPatcher.stale" + Guid.NewGuid().ToString("N");
        var living = "SeldatiaPatcher.living" + Guid.NewGuid().ToString("N");
        var other = "OtherProgram" + Guid.NewGuid().ToString("N");
        using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
        {
            key.SetValue(stale, $"\"{Path.Combine(dir.Path, "gone", "Patcher.exe")}\" --background");
            key.SetValue(living, $"\"{livingExe}\" --background");
            // This name lacks the SeldatiaPatcher. prefix, so it must survive though its exe is
            // missing; stale and living differ only in whether the quoted exe exists.
            key.SetValue(other, Path.Combine(dir.Path, "gone.exe"));
        }

        StartupRegistration.RemoveStaleEntries();

        using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)!)
        {
            Assert.Null(key.GetValue(stale));
            Assert.NotNull(key.GetValue(living));
            Assert.NotNull(key.GetValue(other));
            // Only the survivors need deleting here; stale is already gone.
            key.DeleteValue(living);
            key.DeleteValue(other);
        }
    }
}
