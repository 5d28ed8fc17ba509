using PHP.Core.AST;

/// <summary>
/// The text an element is noted with, as the user wrote it; it names the element in searches.
/// </summary>
internal sealed class ElementNote
{
    public readonly string Text;

    public ElementNote(string text)
    {
        Text = text;
    }

    /// <summary>
    /// Notes the element with the given text, or with the note of the given element.
    /// </summary>
    public static void Attach(LangElement element, object note)
    {
        ElementDataStore.GetData(element).Set(new ElementNote(note as string ?? GetNoteText(note as LangElement)));
    }

    /// <summary>
    /// The note of the element; null when it has none.
    /// </summary>
    public static string GetNoteText(LangElement element)
    {
        var note = element != null ? ElementDataStore.GetData(element).Get<ElementNote>() : null;
        return note != null ? note.Text : null;
    }
}
