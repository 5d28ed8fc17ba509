/*
 * Builds a class or interface symbol from an XML library node. The kind comes from the element
 * name, the base name and implemented interfaces from attributes, the summary from the node text,
 * and a member symbol from each constant, field or method child element. The class always reports
 * itself dynamic, so MethodSymbol.VariableString takes its dynamic branch for these methods.
 * FindMagicMethod redirects element lookups for three library names to the return variable of a
 * current-element method, or to the array members of the first argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core;
using PHP.Core.AST;
using System.Xml;
using PHP.Core.Parsers;

namespace PHP.Core.AST.Analysis
{
    /// <summary>
    /// XML-defined class symbol.
    /// </summary>
    [Serializable]
    sealed class SplClassSymbol : ClassSymbol
    {
        const string TraversableInterfaceName = "Traversable";

        public SplClassSymbol(/*!*/XmlNode/*!*/ node, LibraryDataRoot/*!*/library)
            : base(node.Attributes["name"].Value, EditorHelpers.InvalidSpan, library)
        {
            SetBodySpan(EditorHelpers.InvalidSpan);

            // Only the exact, case-sensitive element name "interface" gives Interface; any other
            // element name gives Class.
            this.typeFlags = (node.Name.Equals("interface", StringComparison.Ordinal)) ? TypeFlags.Interface : TypeFlags.Class;

            // The base class name is read from the generic-parameters attribute; if that attribute
            // is missing, the base name is null.
            XmlAttribute baseAttribute = node.Attributes["generic-parameters"];
            SetBaseClassName((baseAttribute != null) ? baseAttribute.Value : null);
            XmlAttribute implementsAttribute = node.Attributes["implements"];
            // A missing implements attribute leaves null, not an empty array.
            this.implementsInterfaces = implementsAttribute != null ? implementsAttribute.Value.Split(EditorHelpers.PipeSeparators) : null;
            doc_summary = XmlNodeHelper.GetChildInnerText(node);

            // Only element children are considered, and elements with names other than the three
            // below are ignored.
            foreach (XmlNode member in node.ChildNodes)
            {
                if (member.NodeType == XmlNodeType.Element)
                    switch (member.Name)
                    {
                        case "constant":
                            AddField(new ConstantSymbol(member, this));
                            break;

                        case "field":
                            AddField(new FieldSymbol(member, this));
                            break;

                        case "method":
                            AddMethod(new MethodSymbol(member, this));
                            break;
                    }
            }
        }

        #region Overrides

        public override bool IsDynamic()
        {
            return true;
        }

        public override string VariableString
        {
            get
            {
                // The first part is always the Traversable name, whatever this class is called.
                return String.Format(ErrorMessages.ResourceText20(), SplClassSymbol.TraversableInterfaceName, NormalizeName(this.GetName())); 
            }
        }

        /// <summary>
        /// Substitute the method for respective data to be retrieved.
        /// </summary>
        internal override BaseSymbol FindMagicMethod(DebugTreeTracer tracer, List<ActualParam> args, BaseSymbol activeBlock)
        {
            // Names are matched with ordinal, case-sensitive equality.
            if (GetName() == TraversableInterfaceName)
            {
                MethodSymbol method = this.FindMethod(tracer, SpecialMethods.GetCurrentName, false, false);
                // Returns at once with whatever EnsureReturnVariable yields, or null if that is
                // not a BaseSymbol; no other branch is tried.
                if (method != null) return method.EnsureReturnVariable() as BaseSymbol;
            }
            else if (GetName() == "Iterator")
            {
                MethodSymbol method = this.FindMethod(tracer, SpecialMethods.CurrentName, false, false);
                if (method != null) return method.EnsureReturnVariable() as BaseSymbol;
            }
            else if (GetName() == "ArrayAccess" && args != null && args.Count > 0 && activeBlock != null) // an instance of the class is reached in the first argument
            {
                // Takes the first ClassLookup found for the first argument's expression whose
                // array members include a symbol, and returns that group's first symbol.
                foreach (ClassLookup lookup in CompletionVisitor.FindSymbols(tracer, args[0].Expression, activeBlock, false, null).OfType<ClassLookup>())
                {
                    SymbolGroup group = lookup.LookupArrayMembers(tracer, null);
                    BaseSymbol symbol = group.Symbols.FirstOrDefault();
                    if (symbol != null) return symbol;
                }
            }

            // Reached for every other class name, and when no method or array member is found.
            return null;
        }

        #endregion
    }
}
