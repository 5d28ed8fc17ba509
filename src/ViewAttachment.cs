/*
 * Attaches PHP support to a buffer by driving a contained-language type that is loaded through
 * reflection. The type is looked up once and cached, and its non-public constructor is called with
 * the view and the buffer. Everything after that goes through delegates in the buffer's property
 * bag, under keys made of the type's full name, a separator and a member name. One delegate
 * supplies the buffer coordinator, another receives the PHP contained language with the
 * IVsContainedLanguage GUID, and a third refreshes when the buffer version has changed.
 */
using System;
using System.Reflection;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;

internal sealed class ViewAttachment
{
    private static Type containedLanguageType;

    private ViewAttachment(IVsTextView textView, ITextBuffer buffer)
    {
        ConstructorInfo cons = GetContainedLanguageType().GetConstructor(
            BindingFlags.NonPublic | BindingFlags.Instance, null,
            new[] { typeof(IVsTextView), typeof(ITextBuffer) }, null);
        // The object returned here is discarded; later steps use only the buffer's properties.
        cons.Invoke(new object[] { textView, buffer });
        InitializeContainedLanguage(textView, buffer);
    }

    private static Type GetContainedLanguageType()
    {
        if (containedLanguageType == null)
        {
            Assembly asm = Assembly.Load(StringTable.GetString(1632545698));
            // GetType with throwOnError set throws if the type is missing, so a null is never
            // cached.
            containedLanguageType = asm.GetType(StringTable.GetString(1632545727), true);
        }
        return containedLanguageType;
    }

    private static object GetBufferProperty(ITextBuffer buffer, string member, bool shouldRemove)
    {
        member = GetContainedLanguageType().FullName + StringTable.GetString(1632545810) + member;
        var tmp = buffer.Properties[member];
        // With shouldRemove set, the entry is consumed, so a second read by the same key would not
        // find it.
        if (shouldRemove)
            buffer.Properties.RemoveProperty(member);
        return tmp;
    }

    public static void Attach(IVsTextView textView, ITextBuffer buffer)
    {
        buffer.Properties.AddProperty(typeof(ViewAttachment), new ViewAttachment(textView, buffer));
    }

    private void InitializeContainedLanguage(IVsTextView textView, ITextBuffer buffer)
    {
        // The coordinator factory delegate is read, removed from the buffer and invoked once.
        var tmp = ((Func<IVsTextBufferCoordinator>)GetBufferProperty(buffer, StringTable.GetString(1632545818), true))();

        var cl = new PhpContainedLanguage2(textView, tmp);
        ((Action<Guid, object>)GetBufferProperty(buffer, StringTable.GetString(1632545836), false))
            (typeof(IVsContainedLanguage).GUID, cl);
    }

    internal static void RefreshIfVersionChanged(IVsTextView textView, PhpSource source)
    {
        if (source.HasBufferCoordinator())
        {
            ITextBuffer section = PrimaryBufferLocator.FindSourceBuffer(EditorHelpers.GetTextBuffer(source.GetTextLinesOrNull()));
            // The new version number is recorded before the refresh delegate runs, so a refresh
            // that throws is not retried for the same version.
            if (source.lastRefreshedVersion != section.CurrentSnapshot.Version.VersionNumber)
            {
                source.lastRefreshedVersion = section.CurrentSnapshot.Version.VersionNumber;
                ((Func<bool>)GetBufferProperty(section, StringTable.GetString(1632545853), false))();
            }
        }
    }
}
