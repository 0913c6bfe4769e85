/*
 * Turns launch-at-logon on or off through a value named NorraTor under the current user's Run
 * registry key. IsEnabled only checks whether that value exists, not whether it points at this
 * executable. Both methods swallow errors: IsEnabled then reports false, and SetEnabled changes
 * nothing.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace NorraTor
{
    /// <summary>
    /// Adds/removes the app from the current user's "Run" registry key so it launches with Windows.
    /// </summary>
    internal static class StartupManager
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "NorraTor";

        public static bool IsEnabled()
        {
            try
            {
                // Opened read-only. The result is null when the key does not exist, which counts
                // as disabled.
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
                return key?.GetValue(ValueName) != null;
            }
            catch
            {
                return false;
            }
        }

        public static void SetEnabled(bool enabled)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
                if (key == null)
                {
                    // OpenSubKey does not create a missing key, so nothing is written in that
                    // case.
                    return;
                }

                if (enabled)
                {
                    string exePath = Process.GetCurrentProcess().MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(exePath))
                    {
                        // Quoting keeps a path with spaces, such as one under Program Files, read
                        // as a single program path.
                        key.SetValue(ValueName, $"\"{exePath}\"");
                    }
                }
                else if (key.GetValue(ValueName) != null)
                {
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
                }
            }
            catch
            {
                // Registry write failure shouldn't break the app.
            }
        }
    }
}
