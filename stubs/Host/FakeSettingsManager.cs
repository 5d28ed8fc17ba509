// Stands in for the IDE's settings store (SVsSettingsPersistenceManager), where option pages keep their values.
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Settings;
using Microsoft.Win32;

/// Keeps each setting in the registry under the user root, as the IDE's private registry does: the name
/// "A.B.C" is value C of key ApplicationPrivateSettings\A\B, stored as "type*value". Changes are not
/// announced: the option pages are the store's only writers. Writes are not logged either: a writer's
/// logging context (StoreUpdateLogger.SetContext) is taken and dropped.
public class FakeSettingsManager : ISettingsManager2, IStoreUpdateLoggerWithAmbientContext, IDisposable
{
    static RegistryKey Key(string name, bool create, out string value)
    {
        int dot = name.LastIndexOf('.');
        value = name.Substring(dot + 1);
        string path = MiniShell.LocalRegistry.UserRoot + @"\ApplicationPrivateSettings\" + name.Substring(0, Math.Max(dot, 0)).Replace('.', '\\');
        return create ? Registry.CurrentUser.CreateSubKey(path) : Registry.CurrentUser.OpenSubKey(path);
    }

    /// <summary>
    /// isMachineLocal is ignored, where the real store uses it to keep a value out of the roamed
    /// settings; the write is finished before the returned task.
    /// </summary>
    public Task SetValueAsync(string name, object value, bool isMachineLocal)
    {
        using (var key = Key(name, true, out string valueName))
            key.SetValue(valueName, value.GetType().FullName + "*" + Convert.ToString(value, CultureInfo.InvariantCulture));
        return Task.CompletedTask;
    }

    public GetValueResult TryGetValue<T>(string name, out T value)
    {
        value = default(T);
        string stored;
        using (var key = Key(name, false, out string valueName))
            if ((stored = key?.GetValue(valueName) as string) == null) return GetValueResult.Missing;
        int star = stored.IndexOf('*');
        var type = Type.GetType(stored.Substring(0, star));
        if (type == null) return GetValueResult.Corrupt;
        object o = Convert.ChangeType(stored.Substring(star + 1), type, CultureInfo.InvariantCulture);
        if (!(o is T)) return GetValueResult.IncompatibleType;
        value = (T)o;
        return GetValueResult.Success;
    }

    public T GetValueOrDefault<T>(string name, T defaultValue) => TryGetValue(name, out T value) == GetValueResult.Success ? value : defaultValue;

    public ISettingsSubset GetSubset(string namePattern) => new Subset();

    class Subset : ISettingsSubset { public event PropertyChangedAsyncEventHandler SettingChangedAsync { add { } remove { } } }

    /// <summary>
    /// Lists, name queries by prefix, revisions and the shared and online stores throw here, where
    /// the real settings manager provides them.
    /// </summary>
    public ISettingsList GetOrCreateList(string name, bool isMachineLocal) => throw new NotImplementedException();
    public string[] NamesStartingWith(string prefix) => throw new NotImplementedException();
    public void SetSharedStore(IAsyncStringStorage store) => throw new NotImplementedException();
    public void SetOnlineStore(IAsyncStringStorage store) => throw new NotImplementedException();
    public IStoreUpdateLoggerWithAmbientContext StoreUpdateLogger => this;
    public IDisposable SetContext(params StoreLogPropertyInstance[] properties) => this;
    public void Dispose() { }
    public int? GetRevision(string name) => throw new NotImplementedException();

    public Task LogSettingUpdateAsync(string a, string b, string c, bool d, string e, int? f, int? g, string h, bool? i, bool? j) => throw new NotImplementedException();
    public Task LogSettingUpdateFailureAsync(Exception x, string a, string b, string c, bool d, string e, int? f, int? g, string h, bool? i, bool? j) => throw new NotImplementedException();
    public Task LogSettingUpdateFailureAsync(string x, string a, string b, string c, bool d, bool k, string e, int? f, int? g, string h, bool? i, bool? j) => throw new NotImplementedException();
    public Task LogSettingDeletionAsync(string a, string b, string c, bool? d, bool? e) => throw new NotImplementedException();
    public Task LogSettingDeletionFailureAsync(Exception x, string a, string b, string c, bool? d, bool? e) => throw new NotImplementedException();
    public Task LogClearSettingsAsync(string a, string b, bool? c) => throw new NotImplementedException();
    public Task LogClearSettingsFailureAsync(Exception x, string a, string b, bool? c) => throw new NotImplementedException();
    public IDisposable BeginNoisyOperation() => throw new NotImplementedException();
}
