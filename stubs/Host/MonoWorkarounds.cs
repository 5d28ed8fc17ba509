using System;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Microsoft.VisualStudio.Shell;

/// Runtime patches for MPF code paths that Mono cannot run as they are.
public static class MonoWorkarounds
{
    public static bool IsMono => Type.GetType("Mono.Runtime") != null;
    static bool applied;

    public static void Apply()
    {
        if (applied || !IsMono) return;
        applied = true;
        var h = new Harmony("host.mono");
        // Package.CreateInstance(ref Guid, ref Guid, Type) ends in Marshal.GetTypedObjectForIUnknown, which
        // crashes Mono (SIGSEGV) when the pointer is a CCW of a managed object. Every Source constructor
        // gets here (MethodData -> VsMethodTipWindow). Replace it with GetObjectForIUnknown, which unwraps.
        var target = typeof(Package).GetMethod("CreateInstance", BindingFlags.Instance | BindingFlags.Public, null,
            new[] { typeof(Guid).MakeByRefType(), typeof(Guid).MakeByRefType(), typeof(Type) }, null);
        h.Patch(target, prefix: new HarmonyMethod(typeof(MonoWorkarounds).GetMethod(nameof(CreateInstancePrefix), BindingFlags.Static | BindingFlags.NonPublic)));
    }

    static bool CreateInstancePrefix(Package __instance, ref Guid clsid, ref Guid iid, Type type, ref object __result)
    {
        var reg = (Microsoft.VisualStudio.Shell.Interop.ILocalRegistry)((IServiceProvider)__instance).GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SLocalRegistry));
        if (reg == null) throw new InvalidOperationException("no SLocalRegistry service");
        Marshal.ThrowExceptionForHR(reg.CreateInstance(clsid, null, ref iid, 1 /*CLSCTX_INPROC_SERVER*/, out IntPtr p));
        try { __result = Marshal.GetObjectForIUnknown(p); }
        finally { Marshal.Release(p); }
        return false;
    }
}
