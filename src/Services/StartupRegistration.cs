/*
 * Manages per-user autorun values under the current user's Run registry key so the patcher can
 * start with the --background argument. Each installation writes its own value, named by a fixed
 * prefix plus InstallIdentity.Hash, holding the quoted executable path and that argument.
 * RemoveStaleEntries scans other prefixed values, extracts their executable with
 * ExecutableFromCommandLine and deletes those whose file is gone. Registry errors are logged and
 * reported as false or ignored.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Patcher.Services;

/// <summary>
/// Adds or removes the Windows startup entry for the active installation.
/// </summary>
internal static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValuePrefix = "SeldatiaPatcher.";
    public const string BackgroundArgument = "--background";

    /// <summary>
    /// Suffixing the install hash lets several installations keep separate entries without
    /// overwriting one another.
    /// </summary>
    private static string ValueName => ValuePrefix + InstallIdentity.Hash;

    /// <summary>
    /// If the process path is unavailable, the executable is assumed to be Patcher.exe in the
    /// application base directory.
    /// </summary>
    private static string ExecutablePath =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Patcher.exe");

    private static string CommandLine => $"\"{ExecutablePath}\" {BackgroundArgument}";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            return key?.GetValue(ValueName) != null;
        }
        catch (Exception e)
        {
            ErrorLogger.Log("Couldn't read the Windows startup entry.", e);
            return false;
        }
    }

    /// <summary>Enable or disable the startup entry; returns false and logs if Windows refused.</summary>
    public static bool SetEnabled(bool enabled)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (key == null) return false;
            // Disabling an entry that is already absent still returns true.
            if (enabled)
                key.SetValue(ValueName, CommandLine, RegistryValueKind.String);
            else if (key.GetValue(ValueName) != null)
                key.DeleteValue(ValueName);
            return true;
        }
        catch (Exception e)
        {
            ErrorLogger.Log(enabled ? "Couldn't add the launcher to Windows startup."
                                    : "Couldn't remove the launcher from Windows startup.", e);
            return false;
        }
    }

    /// <summary>Drop autorun entries left behind by past installs whose folders no longer
    /// hold an executable.</summary>
    public static void RemoveStaleEntries()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key == null) return;
            foreach (string name in key.GetValueNames())
            {
                // Only prefixed values are considered, and this installation's own entry is
                // skipped.
                if (!name.StartsWith(ValuePrefix, StringComparison.OrdinalIgnoreCase)
                    || name == ValueName)
                    continue;
                string target = ExecutableFromCommandLine(key.GetValue(name) as string ?? "");
                // An empty target means the command line couldn't be parsed, so such entries are
                // kept rather than deleted.
                if (target.Length > 0 && !File.Exists(target))
                    key.DeleteValue(name, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.Log("Couldn't tidy up old Windows startup entries.", ex);
        }
    }

    /// <summary>
    /// A quoted value yields the text between the first pair of quotes, so "C:\A B\Patcher.exe"
    /// --background gives C:\A B\Patcher.exe, and an empty pair gives empty.
    /// </summary>
    private static string ExecutableFromCommandLine(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return "";
        commandLine = commandLine.Trim();
        if (commandLine[0] == '"')
        {
            int end = commandLine.IndexOf('"', 1);
            return end > 1 ? commandLine.Substring(1, end - 1) : "";
        }
        // Unquoted: only a command line without spaces is taken as the path.
        return commandLine.IndexOf(' ') < 0 ? commandLine : "";
    }
}
