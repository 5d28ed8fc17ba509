/*
 * Exports an editor format for the "PHP - Encapsulated Variable" classification that draws it in
 * bold maroon, lets users change it in the font settings, and orders it between the natural and
 * formal language priorities.
 */
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows.Media;

[Export(typeof(EditorFormatDefinition))]
[ClassificationType(ClassificationTypeNames = "PHP - Encapsulated Variable")]
[Name("PHP - Encapsulated Variable")]
[UserVisible(true)]
[DisplayName("PHP - Encapsulated Variable")]
[Order(Before = "Formal Language Priority", After = "Natural Language Priority")]
internal sealed class EncapsulatedVariableFormat : ClassificationFormatDefinition
{
    public EncapsulatedVariableFormat()
    {
        this.ForegroundColor = Colors.Maroon;
        this.IsBold = true;
    }
}
