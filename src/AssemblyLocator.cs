/*
 * Finds the XML documentation file for a loaded assembly. FindXmlDocFile first looks beside the
 * assembly's own location. If nothing is found there, it reads the assembly's image runtime
 * version and maps it to a RuntimeVersion with GetRuntimeVersion. It then probes a fixed list of
 * version-named directories under the two root folders held in the static fields. Every probe goes
 * through FindXmlDocFor, which tries a culture subfolder for the current UI language, then the
 * plain file, then an English subfolder, and returns null when none exists.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;

static partial class AssemblyLocator
{
    #region Constants

    /// <summary>
    /// Root folder under Program Files (x86), probed first for version 2 and version 4 assemblies.
    /// </summary>
    private static readonly string systemRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        @"Common7\IDE\CommonExtensions\Microsoft\Phalanger");

    /// <summary>
    /// Framework folder under the Windows directory; it is the last fallback for every runtime
    /// version and the only place looked at for version 1.
    /// </summary>
    private static readonly string windowsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        @"Microsoft.NET\Framework");

    #endregion

    /// <summary>
    /// Gets the path of the XML documentation file of the specified <see cref="Assembly"/>,
    /// looking next to the assembly first and then in the known framework directories.
    /// </summary>
    internal static string FindXmlDocFile(this Assembly/*!*/ assembly)
    {
        var result = FindXmlDocFor(assembly.Location);
        if (result != null) return result;

        // Reached when Location is empty or no documentation file sits next to it; FindXmlDocFor
        // returns null for an empty path, so an empty Location simply falls through to here.
        return GetSystemPathFromAssembly(assembly);
    }

    private static RuntimeVersion GetRuntimeVersion(string version)
    {
        // Null, strings shorter than four characters, and strings not starting with 'v' are all
        // treated as v4.
        if (version == null || version.Length < 4 || version[0] != 'v')
            return RuntimeVersion.v4;

        // The major digit picks the family, and version[3], the first minor digit, splits it
        // further: "v4.0.30319" gives v4, a 4.x string with a nonzero minor digit gives v40X60,
        // "v1.0.3705" gives v1 and "v1.1.4322" gives v1X0.
        switch (version[1])
        {
            case '4': return version[3] == '0' ? RuntimeVersion.v4 : RuntimeVersion.v40X60;
            case '2': return RuntimeVersion.v2;
            case '1': return version[3] == '0' ? RuntimeVersion.v1 : RuntimeVersion.v1X0;
            default: return RuntimeVersion.v4;
        }
    }

    private static string GetSystemPathFromAssembly(Assembly/*!*/ assembly)
    {
        string name = Path.GetFileName(assembly.Location);
        RuntimeVersion version = GetRuntimeVersion(assembly.ImageRuntimeVersion);
        string result;

        // Paths are tried in the listed order and the first existing file wins through the ??
        // chains; if every probe returns null, the result is null.
        switch (version)
        {
            case RuntimeVersion.v1:
                return FindXmlDocFor(Path.Combine(windowsDir, "v1.0.3705", name));
            case RuntimeVersion.v1X0:
                return FindXmlDocFor(Path.Combine(windowsDir, "v1.1.4322", name));
            case RuntimeVersion.v2:
                result =
                    FindXmlDocFor(Path.Combine(systemRoot, @"v2.0.50727", name)) ??
                    FindXmlDocFor(Path.Combine(systemRoot, @"v2.0.50215", name)) ??
                    FindXmlDocFor(Path.Combine(systemRoot, @"v2.0.50215.1", name)) ??
                    FindXmlDocFor(Path.Combine(windowsDir, "v2.0.50727", name));
                break;
            case RuntimeVersion.v40X60:
                result =
                    FindXmlDocFor(Path.Combine(systemRoot, @"v4.5.40716", name)) ??
                    FindXmlDocFor(Path.Combine(systemRoot, @"v4.0.30319", name)) ??
                    FindXmlDocFor(Path.Combine(windowsDir, "v4.0.30319", name));
                break;
            default:
                return
                    FindXmlDocFor(Path.Combine(systemRoot, @"v4.0.30319", name)) ??
                    FindXmlDocFor(Path.Combine(windowsDir, "v4.0.30319", name));
        }

        return result;
    }

    /// <summary>
    /// Turns an assembly path into its .xml sibling and probes three places in order; for
    /// lib\Foo.dll under a German UI culture these are lib\de\Foo.xml, then lib\Foo.xml, then
    /// lib\en\Foo.xml.
    /// </summary>
    private static string FindXmlDocFor(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return null;

        string xmlFile = Path.ChangeExtension(fileName, "xml");
        string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
        string localizedXmlFile = GetLocalizedAssemblyMetadataSystemPath(xmlFile, culture);

        if (File.Exists(localizedXmlFile)) return localizedXmlFile;
        if (File.Exists(xmlFile)) return xmlFile;

        // The English folder is only a fallback; when the UI language is already English, that
        // folder was checked as the localized path above.
        if (culture != "en")
        {
            string localizedXmlFileENG = GetLocalizedAssemblyMetadataSystemPath(xmlFile, "en");
            if (File.Exists(localizedXmlFileENG))
                return localizedXmlFileENG;
        }

        return null;
    }

    /// <summary>
    /// Inserts the culture name as a folder between the directory and the file name, so lib\Foo.xml
    /// with "de" becomes lib\de\Foo.xml.
    /// </summary>
    private static string GetLocalizedAssemblyMetadataSystemPath(string fileName, string culture)
    {
        string dir = Path.GetDirectoryName(fileName);
        dir = Path.Combine(dir, culture);
        dir = Path.Combine(dir, Path.GetFileName(fileName));
        return dir;
    }
}

/// <summary>
/// Runtime versions told apart by an assembly's image runtime version.
/// </summary>
enum RuntimeVersion
{
    v1,
    /// <summary>
    /// Chosen for 1.x strings whose minor digit is not 0.
    /// </summary>
    v1X0,
    v2,
    v4,
    /// <summary>
    /// Chosen for 4.x strings whose minor digit is not 0; v4 covers 4.0 and every string
    /// GetRuntimeVersion does not recognise.
    /// </summary>
    v40X60
}
