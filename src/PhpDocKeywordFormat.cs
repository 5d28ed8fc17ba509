/*
 * Exports through MEF a user-visible editor format for the PHP - PHPDoc Keyword classification. It
 * draws the text in dark gray and orders it after natural-language and before formal-language
 * priority.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

[Export(typeof(EditorFormatDefinition))]
[ClassificationType(ClassificationTypeNames = "PHP - PHPDoc Keyword")]
[Name("PHP - PHPDoc Keyword")]
[DisplayName("PHP - PHPDoc Keyword")]
[UserVisible(true)]
[Order(Before = "Formal Language Priority", After = "Natural Language Priority")]
internal sealed class PhpDocKeywordFormat : ClassificationFormatDefinition
{
    public PhpDocKeywordFormat()
    {
        ForegroundColor = Colors.DarkGray;
    }
}
