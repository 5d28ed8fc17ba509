/// <summary>
///   A strongly-typed resource class, for looking up localized strings, etc.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class ParserMessages {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal ParserMessages() {
    }
    
    /// <summary>
    ///   Returns the cached ResourceManager instance used by this class.
    /// </summary>
    internal static global::System.Resources.ResourceManager GetResourceManager() {
        if (object.ReferenceEquals(resourceMan, null)) {
            global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager(StringTable.GetString(1632542789), typeof(ParserMessages).Assembly);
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
    
    internal static string ResourceText11() {
        return GetResourceManager().GetString(StringTable.GetString(1632542847), resourceCulture);
    }
    
    internal static string ResourceText12() {
        return GetResourceManager().GetString(StringTable.GetString(1632542868), resourceCulture);
    }
    
    internal static string ResourceText13() {
        return GetResourceManager().GetString(StringTable.GetString(1632542887), resourceCulture);
    }
    
    internal static string ResourceText14() {
        return GetResourceManager().GetString(StringTable.GetString(1632542907), resourceCulture);
    }
    
    internal static string ResourceText15() {
        return GetResourceManager().GetString(StringTable.GetString(1632542928), resourceCulture);
    }
    
    internal static string ResourceText16() {
        return GetResourceManager().GetString(StringTable.GetString(1632542948), resourceCulture);
    }
    
    internal static string ResourceText17() {
        return GetResourceManager().GetString(StringTable.GetString(1632542971), resourceCulture);
    }
    
    internal static string ResourceText18() {
        return GetResourceManager().GetString(StringTable.GetString(1632542999), resourceCulture);
    }
    
    internal static string ResourceText19() {
        return GetResourceManager().GetString(StringTable.GetString(1632543020), resourceCulture);
    }
    
    internal static string ResourceText20() {
        return GetResourceManager().GetString(StringTable.GetString(1632543040), resourceCulture);
    }
    
    internal static string ResourceText21() {
        return GetResourceManager().GetString(StringTable.GetString(1632543063), resourceCulture);
    }
    
    internal static string ResourceText22() {
        return GetResourceManager().GetString(StringTable.GetString(1632543091), resourceCulture);
    }
    
    internal static string ResourceText23() {
        return GetResourceManager().GetString(StringTable.GetString(1632543112), resourceCulture);
    }
    
    internal static string ResourceText24() {
        return GetResourceManager().GetString(StringTable.GetString(1632543138), resourceCulture);
    }
    
    internal static string ResourceText25() {
        return GetResourceManager().GetString(StringTable.GetString(1632543162), resourceCulture);
    }
    
    internal static string ResourceText26() {
        return GetResourceManager().GetString(StringTable.GetString(1632543187), resourceCulture);
    }
    
    internal static string ResourceText27() {
        return GetResourceManager().GetString(StringTable.GetString(1632543213), resourceCulture);
    }
    
    internal static string ResourceText28() {
        return GetResourceManager().GetString(StringTable.GetString(1632543242), resourceCulture);
    }
    
    internal static string ResourceText29() {
        return GetResourceManager().GetString(StringTable.GetString(1632543271), resourceCulture);
    }
    
    internal static string ResourceText30() {
        return GetResourceManager().GetString(StringTable.GetString(1632543293), resourceCulture);
    }
    
    internal static string ResourceText31() {
        return GetResourceManager().GetString(StringTable.GetString(1632543325), resourceCulture);
    }
    
    internal static string ResourceText32() {
        return GetResourceManager().GetString(StringTable.GetString(1632543354), resourceCulture);
    }
    
    internal static string ResourceText33() {
        return GetResourceManager().GetString(StringTable.GetString(1632543385), resourceCulture);
    }
    
    internal static string ResourceText34() {
        return GetResourceManager().GetString(StringTable.GetString(1632543414), resourceCulture);
    }
    
    internal static string ResourceText35() {
        return GetResourceManager().GetString(StringTable.GetString(1632543447), resourceCulture);
    }
    
    internal static string ResourceText36() {
        return GetResourceManager().GetString(StringTable.GetString(1632543488), resourceCulture);
    }
    
    internal static string ResourceText37() {
        return GetResourceManager().GetString(StringTable.GetString(1632543518), resourceCulture);
    }
    
    internal static string ResourceText38() {
        return GetResourceManager().GetString(StringTable.GetString(1632543551), resourceCulture);
    }
    
    internal static string ResourceText39() {
        return GetResourceManager().GetString(StringTable.GetString(1632543583), resourceCulture);
    }
}
