using System.Windows.Media;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

#region VariableClassificationFormat

/// <summary>
/// Exported through MEF; the ClassificationType name ties this format to the "PHP - Variable"
/// classification, and Order places it between natural and formal language priority.
/// </summary>
[Export(typeof(EditorFormatDefinition))]
[ClassificationType(ClassificationTypeNames = "PHP - Variable")]
[Name("PHP - Variable")]
[UserVisible(true)]    // This is what makes the type show up in the Fonts and Colors page of the options dialog
[Order(Before = "Formal Language Priority", After = "Natural Language Priority")]
[DisplayName("PHP - Variable")]
internal sealed class VariableClassificationFormat : ClassificationFormatDefinition
{
	/// <summary>
	/// Defines the visual format for the variable classification type.
	/// </summary>
	public VariableClassificationFormat()
	{
		this.ForegroundColor = System.Windows.Media.Colors.DarkCyan;
	}
}

#endregion VariableClassificationFormat
