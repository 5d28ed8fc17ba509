/// <summary>
///   A strongly-typed resource class, for looking up localized strings, etc.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class CoreMessages {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal CoreMessages() {
    }
    
    /// <summary>
    ///   Returns the cached ResourceManager instance used by this class.
    /// </summary>
    internal static global::System.Resources.ResourceManager GetResourceManager() {
        if (object.ReferenceEquals(resourceMan, null)) {
            global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager(StringTable.GetString(1632538411), typeof(CoreMessages).Assembly);
            resourceMan = temp;
        }
        return resourceMan;
    }
    
    /// <summary>
    ///   Gets the culture used for all resource lookups using this strongly typed resource class.
    /// </summary>
    internal static global::System.Globalization.CultureInfo GetCulture() {
        return resourceCulture;
    }
    
    /// <summary>
    ///   Overrides the current thread's CurrentUICulture property for all
    ///   resource lookups using this strongly typed resource class.
    /// </summary>
    internal static void SetCulture(global::System.Globalization.CultureInfo value) {
        resourceCulture = value;
    }
    
    internal static string ResourceText01() {
        return GetResourceManager().GetString(StringTable.GetString(1632538491), resourceCulture);
    }
    
    internal static string ResourceText02() {
        return GetResourceManager().GetString(StringTable.GetString(1632538511), resourceCulture);
    }
    
    internal static string ResourceText03() {
        return GetResourceManager().GetString(StringTable.GetString(1632538530), resourceCulture);
    }
    
    internal static string ResourceText04() {
        return GetResourceManager().GetString(StringTable.GetString(1632538573), resourceCulture);
    }
    
    internal static string ResourceText05() {
        return GetResourceManager().GetString(StringTable.GetString(1632538615), resourceCulture);
    }
    
    internal static string ResourceText06() {
        return GetResourceManager().GetString(StringTable.GetString(1632546835), resourceCulture);
    }
    
    internal static string ResourceText07() {
        return GetResourceManager().GetString(StringTable.GetString(1632546862), resourceCulture);
    }
    
    internal static string ResourceText08() {
        return GetResourceManager().GetString(StringTable.GetString(1632546895), resourceCulture);
    }
    
    internal static string ResourceText09() {
        return GetResourceManager().GetString(StringTable.GetString(1632546927), resourceCulture);
    }
    
    internal static string ResourceText10() {
        return GetResourceManager().GetString(StringTable.GetString(1632546954), resourceCulture);
    }
}
