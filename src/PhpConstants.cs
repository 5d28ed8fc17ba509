using System;
using Microsoft.VisualStudio.Shell.Interop;

internal static class PhpConstants
{
    /// <summary>
    /// The scope the object search lists symbols of: all components.
    /// </summary>
    internal static readonly Guid ObjectListProvider1 = new Guid(SymbolScopeGuids80.All);
}
