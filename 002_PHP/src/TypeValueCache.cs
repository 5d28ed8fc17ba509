using System.Collections.Generic;
using PHP;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.VisualStudio;
using PHP.VisualStudio.PhalangerLanguageService;
using System;
using Microsoft.VisualStudio.TextManager.Interop;

sealed class TypeValueCache
{
    /// <summary>
    /// Keyed by runtime type, so every type has at most one cached value.
    /// </summary>
    Dictionary<System.Type, object> cache;
}
