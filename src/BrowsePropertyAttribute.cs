/*
 * Marks a single property with an optional key name and an optional alternate name; it applies to
 * properties only and at most once per property.
 */
using Microsoft.VisualStudio.Shell.Interop;

[System.AttributeUsage(System.AttributeTargets.Property, AllowMultiple = false)]
internal sealed class BrowsePropertyAttribute : System.Attribute
{
    private string keyName;
    private string altName;
    public BrowsePropertyAttribute()
    {
    }
    public string KeyName
    {
        get
        {
            return this.keyName;
        }
        set
        {
            this.keyName = value;
        }
    }
    public string AltName
    {
        get
        {
            return this.altName;
        }
        set
        {
            this.altName = value;
        }
    }
}
