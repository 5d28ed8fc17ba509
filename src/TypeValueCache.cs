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

    /// <summary>
    /// The value stored for <typeparamref name="T"/>, or null.
    /// </summary>
    public T Get<T>() where T : class
    {
        object value;
        return cache != null && cache.TryGetValue(typeof(T), out value) ? (T)value : null;
    }

    /// <summary>
    /// Stores the value for <typeparamref name="T"/>, replacing the one stored before.
    /// </summary>
    public void Set<T>(T value) where T : class
    {
        (cache ?? (cache = new Dictionary<System.Type, object>()))[typeof(T)] = value;
    }
}
