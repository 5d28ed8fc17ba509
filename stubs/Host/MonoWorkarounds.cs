using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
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
        // Mono gives Type.GUID = Guid.Empty to every type without a GuidAttribute, where .NET makes one from
        // the type's name. A package's service table matches services by GUID, so on Mono every such type
        // (IComponentChangeService, which setting an option page's property asks its site for) finds the
        // package's IMenuCommandService. Give those types a GUID from their name, as .NET does.
        h.Patch(Type.GetType("System.RuntimeType").GetProperty("GUID").GetGetMethod(),
            postfix: new HarmonyMethod(typeof(MonoWorkarounds).GetMethod(nameof(GuidPostfix), BindingFlags.Static | BindingFlags.NonPublic)));
        // Tools > Options shows an option page (IVsPackage.GetPropertyPage) through the page's window subclass, which registers a
        // window message through user32, which Mono lacks: the call answers a number from the range Windows gives such messages.
        h.Patch(typeof(Package).Assembly.GetType("Microsoft.VisualStudio.NativeMethods").GetMethod("RegisterWindowMessage", BindingFlags.Static | BindingFlags.NonPublic),
            transpiler: new HarmonyMethod(typeof(MonoWorkarounds).GetMethod(nameof(RegisterWindowMessageBody), BindingFlags.Static | BindingFlags.NonPublic)));
    }

    static IEnumerable<CodeInstruction> RegisterWindowMessageBody(IEnumerable<CodeInstruction> body)
        => new[] { new CodeInstruction(OpCodes.Ldc_I4, 0xC000), new CodeInstruction(OpCodes.Ret) };

    static void GuidPostfix(Type __instance, ref Guid __result)
    {
        if (__result == Guid.Empty && !__instance.IsGenericParameter)
            using (var md5 = System.Security.Cryptography.MD5.Create())
                __result = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(__instance.AssemblyQualifiedName)));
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
