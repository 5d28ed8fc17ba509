using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core.AST.Analysis;

namespace PHP.VisualStudio.PhalangerLanguageService
{
    /// <summary>
    /// The navigation bar of a PHP document: the classes of the file, and the members of the class
    /// at the caret (the functions of the file when the caret is in no class).
    /// </summary>
    internal sealed class DropDownHelper : TypeAndMemberDropdownBars
    {
        private static readonly MethodInfo synchronize = typeof(TypeAndMemberDropdownBars).GetMethod("SynchronizeDropdowns", BindingFlags.Instance | BindingFlags.NonPublic);

        public DropDownHelper(PhpLanguage language)
            : base(language)
        {
        }

        /// <summary>
        /// Brings both lists to the caret and refreshes the bar, as the code window manager does on
        /// caret moves; MPF keeps that step internal.
        /// </summary>
        public void UpdateCaretPosition(IVsTextView textView, int line, int column)
        {
            synchronize.Invoke(this, new object[] { textView, line, column });
        }

        public override bool OnSynchronizeDropdowns(LanguageService languageService, IVsTextView textView, int line, int col,
            ArrayList dropDownTypes, ArrayList dropDownMembers, ref int selectedType, ref int selectedMember)
        {
            dropDownTypes.Clear();
            dropDownMembers.Clear();
            selectedType = selectedMember = -1;

            var source = languageService.GetSource(textView) as PhpSource;
            PhpAuthoringScope scope = source != null ? source.GetDocumentState() : null;
            if (scope == null || scope.globalScope == null)
                return true;

            BaseSymbol current;
            selectedType = Fill(dropDownTypes, scope.globalScope.GetClasses(), line, col, out current);

            var type = current as ClassSymbol;
            IEnumerable<BaseSymbol> members = type != null
                ? type.GetMethods().Cast<BaseSymbol>().Concat(type.GetFields())
                : scope.globalScope.GetFunctions();
            selectedMember = Fill(dropDownMembers, members, line, col, out current);
            return true;
        }

        /// <summary>
        /// Adds the symbols sorted by name; returns the index of the one containing the position, or -1.
        /// </summary>
        private static int Fill(ArrayList list, IEnumerable<BaseSymbol> symbols, int line, int col, out BaseSymbol selected)
        {
            int index = -1;
            selected = null;
            foreach (BaseSymbol symbol in symbols.OrderBy(symbol => symbol.GetName(), StringComparer.OrdinalIgnoreCase))
            {
                TextSpan span = symbol.GetSpan();
                if (EditorHelpers.IsInsideSpan(line, col, span))
                {
                    index = list.Count;
                    selected = symbol;
                }
                list.Add(new DropDownMember(symbol.GetName(), span, symbol.GetTokenKind(), DROPDOWNFONTATTR.FONTATTR_PLAIN));
            }
            return index;
        }
    }
}
