/*
 * Turns launch-at-login on or off through a string value in the per-user Run registry key, and
 * reports whether that value points at the running executable. The executable path comes from a
 * delegate: the public constructor uses Environment.ProcessPath, and the internal one accepts any
 * source. IsEnabled and TrySetEnabled both normalize that path through CurrentExecutablePath.
 * IsEnabled also parses the stored command line with TryReadExecutable and compares the two
 * case-insensitively, so a value registered from another folder reads as disabled. Registry access
 * errors become false or an error message instead of exceptions.
 */
namespace KeyFloat.Win.Services;

using Microsoft.Win32;
using System.Security;

public sealed class StartupService
{
    public const string ValueName = "KeyFloat";
    public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly Func<string?> _executablePath;

    public StartupService()
        : this(() => Environment.ProcessPath)
    {
    }

    internal StartupService(Func<string?> executablePath)
    {
        _executablePath = executablePath;
    }

    /// <summary>
    /// Whitespace is trimmed first, then quotes at both ends. For example, `  "C:\A b\K.exe"  `
    /// becomes `"C:\A b\K.exe"`, which keeps a path with spaces as one token for TryReadExecutable.
    /// </summary>
    internal static string Quote(string path) => "\"" + path.Trim().Trim('"') + "\"";

    public bool IsEnabled
    {
        get
        {
            var current = CurrentExecutablePath();
            if (current is null)
            {
                return false;
            }

            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
                // DoNotExpandEnvironmentNames leaves %VAR% references unexpanded, so a value
                // written with them is compared in that raw form.
                return TryReadExecutable(
                           key?.GetValue(
                               ValueName,
                               defaultValue: null,
                               RegistryValueOptions.DoNotExpandEnvironmentNames
                           ) as string,
                           out var registered
                       )
                       && string.Equals(
                           registered,
                           current,
                           StringComparison.OrdinalIgnoreCase
                       );
            }
            catch (Exception exception) when (
                exception is SecurityException
                or UnauthorizedAccessException
                or IOException
            )
            {
                return false;
            }
        }
    }

    public bool TrySetEnabled(bool enabled, out string? error)
    {
        error = null;
        var current = CurrentExecutablePath();
        // Disabling does not need the executable path, so it proceeds even when the path is
        // unknown.
        if (enabled && current is null)
        {
            error = "KeyFloat executable path is unavailable.";
            return false;
        }

        try
        {
            // CreateSubKey opens the Run key, or creates it if absent.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (enabled)
            {
                key.SetValue(ValueName, Quote(current!), RegistryValueKind.String);
            }
            else
            {
                // throwOnMissingValue: false lets disabling succeed when nothing was registered.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }

            return true;
        }
        catch (Exception exception) when (
            exception is SecurityException
            or UnauthorizedAccessException
            or IOException
        )
        {
            error = exception.Message;
            return false;
        }
    }

    private string? CurrentExecutablePath()
    {
        var path = _executablePath();
        // GetFullPath resolves a relative path against the current directory, matching the form
        // TryReadExecutable produces.
        return string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
    }

    private static bool TryReadExecutable(string? commandLine, out string executable)
    {
        executable = "";
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return false;
        }

        var trimmed = commandLine.Trim();
        // Quoted form: `"C:\A b\K.exe" --min` finds the closing quote and yields `C:\A b\K.exe`.
        // An empty `""` (closing = 1) or a missing closing quote (-1) gives false.
        if (trimmed[0] == '"')
        {
            var closing = trimmed.IndexOf('"', 1);
            if (closing <= 1)
            {
                return false;
            }

            executable = trimmed[1..closing];
        }
        else
        {
            // The unquoted form is cut at the first space. For example, `C:\Program Files\K.exe`
            // yields `C:\Program`, which will not match the current path.
            var separator = trimmed.IndexOf(' ');
            executable = separator < 0 ? trimmed : trimmed[..separator];
        }

        try
        {
            // Normalizing here keeps the comparison consistent with CurrentExecutablePath. Paths
            // GetFullPath rejects return false.
            executable = Path.GetFullPath(executable);
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or NotSupportedException
            or PathTooLongException
        )
        {
            executable = "";
            return false;
        }
    }
}
