/*
 * Represents a PHP variable in the symbol tree, built from a direct variable use in the AST or
 * from a bare name and position. Its display name is the variable prefix followed by
 * VariableString. A variable without a parent formats that string from the default library name
 * and its normalized name with dollar signs removed. A TheSameFileOnly bit in the symbol types can
 * be set and cleared separately.
 */
using System;
using System.Collections.Generic;
using PHP.Core.Parsers;
using PHP.Core.AST;

namespace PHP.Core.AST.Analysis
{
    #region VariableSymbol

    [Serializable]
    class VariableSymbol : BaseObjectInstanceSymbol
    {
        /// <summary>
        /// Backs IsDeclaration. This class never assigns it, so it stays false unless a derived
        /// class sets it.
        /// </summary>
        protected bool isDeclarationSymbol;

        /// <summary>
        /// Variables are shown with the PHP variable prefix.
        /// </summary>
        const string m_moniker_prefix = Strings.VariableNamePrefix;

        public VariableSymbol(DirectVarUse/*!*/varUse, BaseSymbol/*!*/parent)
            : base(varUse.VarName.Value, true, EditorHelpers.ToTextSpan(varUse.Position), AccessFlagUtils.VariableUseOrder(varUse), SymbolTypes.Variable, parent)
        {
        }

        /// <summary>
        /// Uses fixed Static and Public flags as the access order, while the other constructor
        /// derives it from the variable use.
        /// </summary>
        public VariableSymbol(string/*!*/name, Position position, BaseSymbol/*!*/parent)
            : base(name, true, EditorHelpers.ToTextSpan(position), (int)(PhpMemberAttributes.Static | PhpMemberAttributes.Public), SymbolTypes.Variable, parent)
        {
        }

        public override SymbolGroup LookupMembers(DebugTreeTracer tracer, HashSet<object> parametersInProgress)
        {
            // The symbol is touched before the base lookup runs.
            Touch();
            return base.LookupMembers(tracer, parametersInProgress);
        }

        #region Overriden properties

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public override bool IsDeclaration { get { return isDeclarationSymbol; } }

        #endregion

        internal bool IsSameFileOnly()
        {
            return SymbolFlags.HasTheSameFileOnly(GetSymbolTypes());
        }

        internal void SetSameFileOnly(bool value)
        {
            // Only the TheSameFileOnly bit changes; all other symbol type bits are kept.
            if (value)
            {
                SetSymbolTypes(GetSymbolTypes() | SymbolTypes.TheSameFileOnly);
                return;
            }
            SetSymbolTypes(GetSymbolTypes() & ~SymbolTypes.TheSameFileOnly);
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public override string GetDisplayName() { return m_moniker_prefix + VariableString; }

        public override void Visit(SymbolVisitor visitor)
        { visitor.Visit(this); }

        public override string VariableString
        {
            get
            {
                if (GetParent() == null)
                    return String.Format(ErrorMessages.ResourceText20(), LibraryDataRoot.DefaultLibraryName, NormalizeName(this.GetName()).Replace("$", string.Empty));
                return base.VariableString;
            }
        }
    }

    #endregion
}
