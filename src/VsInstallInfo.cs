/*
 * Reads the Flavor value for the running Visual Studio from the current-user registry and compares
 * it with one fixed name, ignoring case.
 */
using EnvDTE;

internal static class VsInstallInfo
{
    internal static string GetFlavor()
    {
        DTE dte = DocumentNavigator.GetDte();

        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(dte.RegistryRoot + "\\General"))
        {
            return key.GetValue("Flavor", null) as string;
        }
    }

    internal static bool IsExpectedInstall()
    {
        return string.Equals(GetFlavor(), "ReSharper", System.StringComparison.OrdinalIgnoreCase);
    }
}
