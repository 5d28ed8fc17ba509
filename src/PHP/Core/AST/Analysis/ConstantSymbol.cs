/*
 * Represents a PHP constant, either a class constant or a global one, for the editor's symbol
 * analysis. It can be built from a parsed declaration, a runtime value, an expression, a library
 * constant description or an XML node. Each constructor reduces the initializer to literal text in
 * value and keeps an optional summary. The tooltip and the generated listing read both fields. The
 * symbol offers no members, array members or owner, and is never writable.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.Core.AST;
using PHP.Core.Reflection;
using PHP.Core;
using System.Xml;

namespace PHP.Core.AST.Analysis
{
    [Serializable]
    internal sealed class ConstantSymbol : BaseObjectInstanceSymbol
    {
        #region Members
        
        /// <summary>
        /// Literal text of the initializer. It stays null when the XML node has no value attribute;
        /// the tooltip then leaves out the "= ..." part, and CollectLines picks the format without
        /// a value.
        /// </summary>
        readonly string value;
        internal string summaryText;

        #endregion

        #region Constructors

        /// <summary>
        /// The summary comes from the PHPDoc of the whole declaration list, so every constant
        /// declared in one statement gets the same summary text.
        /// </summary>
        public ConstantSymbol(ConstDeclList declList, ClassConstantDecl constDecl, BaseSymbol parent)
			: base(constDecl.Name.Value, true, EditorHelpers.ToTextSpan(constDecl.Position), AccessFlagUtils.ConstantOrder(declList),
				  SymbolTypes.Constant | SymbolTypes.AccessStatic, parent)
        {
			value = EditorHelpers.GetLiteralText(constDecl.Initializer);
            summaryText = declList.PHPDoc != null ? declList.PHPDoc.Summary : null;
        }

        public ConstantSymbol(string/*!*/name, string/*!*/summary, object initialValue, BaseSymbol parent)
			: base(name, true, EditorHelpers.ToTextSpan(PHP.Core.Parsers.Position.Invalid), 6, SymbolTypes.Constant, parent)
		{
			// The raw value is wrapped in a literal at an invalid position only so that it can be
			// turned into text the same way as parsed initializers.
			this.value = EditorHelpers.GetLiteralText(PHP.Core.AST.Literal.Create(PHP.Core.Parsers.Position.Invalid, initialValue, AccessType.Read));
            summaryText = summary;
        }
        /// <summary>
        /// Unlike the other non-AST constructors, the span here is taken from initValuePosition
        /// rather than being invalid.
        /// </summary>
        public ConstantSymbol(string/*!*/name, string/*!*/summary, PHP.Core.AST.Expression/*!*/initialValue, PHP.Core.Parsers.Position initValuePosition, BaseSymbol parent)
			: base(name, true, EditorHelpers.ToTextSpan(initValuePosition), 6, SymbolTypes.Constant, parent)
        {
			this.value = EditorHelpers.GetLiteralText(initialValue);
            summaryText = summary;
        }

        /// <summary>
        /// Create symbol instance from CLR constant description.
        /// </summary>
        public ConstantSymbol(string name/*PHP lower case*/, string summaryText, DConstantDesc/*!*/cnst, bool phpVisible, BaseSymbol parent)
			: base(name, !phpVisible, EditorHelpers.ToTextSpan(PHP.Core.Parsers.Position.Invalid), 6, SymbolTypes.Constant, parent)
        {
			// The flag passed to the base is the inverse of phpVisible, just as the XML
			// constructor passes true unless visibility is exactly "public".
			value = EditorHelpers.GetLiteralText(PHP.Core.AST.Literal.Create(PHP.Core.Parsers.Position.Invalid, cnst.LiteralValue, AccessType.Read));

            // Only constants owned by a class are marked static.
            if (parent is ClassSymbol)
                SetStatic(true);

            this.summaryText = summaryText;
        }

        /// <summary>
        /// A missing name attribute makes the base call throw, because .Value is read from a null
        /// attribute.
        /// </summary>
        public ConstantSymbol(System.Xml.XmlNode/*!*/node, BaseSymbol parent)
			: base(node.Attributes["name"].Value, IsVisibleFromAttribute(node), EditorHelpers.InvalidSpan, 6,
				  SymbolTypes.Constant | SymbolTypes.AccessStatic, parent)
        {
            if (node.Attributes["value"] != null)
                this.value = node.Attributes["value"].Value;

            // Only the first summary element is used, trimmed; any later ones are ignored.
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element && child.Name =="summary")
                {
                    summaryText = child.InnerText.Trim();
                    break;
                }
            }
        }

        #endregion

        #region BaseSymbol

        public override SymbolGroup LookupMembers(DebugTreeTracer context, HashSet<object> _)
			=> SymbolGroup.CreateEmpty();

        public override ClassLookup GetOwner() => null;

        public override SymbolGroup LookupArrayMembers(DebugTreeTracer tr, ISet<BaseSymbol> recursionGuard)
			=> SymbolGroup.CreateEmpty();

        /// <summary>
        /// The comparison is ordinal, so "Public" or an empty value also gives true.
        /// </summary>
        private static bool IsVisibleFromAttribute(XmlNode node)
        {
            XmlAttribute vis = node.Attributes["visibility"];
            return vis == null || !vis.Value.Equals("public", StringComparison.Ordinal);
        }

        public override bool HasToolTip()
        {
            // A class constant always has a tooltip, even without a summary, because its name and
            // value are enough to show.
            return summaryText != null || this.GetParent() is ClassSymbol;
        }

        public override bool IsWritable()
        {
            return false;
        }

        public override void SetMetaSymbol(bool val)
        {

        }

        public override string GetDisplayName()
        {
            return summaryText;
        }

        public override string GetToolTip()
        {
            var sb = new StringBuilder();
            sb.Append("(constant) ");

            sb.Append(this.GetName());

            // For a constant MAX with value text 10, the tooltip starts "(constant) MAX = 10".
            if (this.value != null) sb.Append(" = " + this.value);
            if (!string.IsNullOrEmpty(this.summaryText)) sb.Append("\n\n" + this.summaryText);

            return sb.ToString();
        }
        
        public override void Visit(SymbolVisitor visitor) => visitor.Visit(this);

        internal override string GetDocIdString()
        {
            // Class constants share the doc id of their class ("T:" plus the class name with
            // backslashes turned into dashes), so they link to the class entry.
            if (this.GetParent() is ClassSymbol)
                return ((ClassSymbol)this.GetParent()).GetDocIdString();
            return "T:" + this.GetName();
        }
        
        internal override bool CollectLines(List<string> destination, int phpDocSummaryLevel, BaseSymbol parent, out TextSpan contentSpan)        
        {
            // At the top level, a class constant renders its whole class listing, and contentSpan
            // is the one the class computes.
            if (phpDocSummaryLevel == 0 && this.GetParent() is ClassSymbol)
            {
                return ((ClassSymbol)this.GetParent()).CollectLines(destination, phpDocSummaryLevel, parent, out contentSpan);
            }
            // This leading line is written only for a global constant; inside a class listing,
            // ClassSymbol.CollectLines has already written it.
            if (!(this.GetParent() is ClassSymbol)) destination.Add(StringTable.Get(1632540038));

            var short_space = BaseSymbol.GetIndent(phpDocSummaryLevel);

            if (!string.IsNullOrWhiteSpace(this.summaryText))
            {
                destination.Add(short_space + StringTable.Get(1632539238));

                var sr = new System.IO.StringReader(this.summaryText.Trim());
                string line;
                while ((line = sr.ReadLine()) != null)
                    destination.Add(short_space + "   " + line.Trim());

                destination.Add(short_space + StringTable.Get(1632540388));
            }

            // The empty span points at the start of the declaration line added next, with the
            // column set after its indentation.
            contentSpan = new TextSpan()
            {
                iStartLine = destination.Count,
                iEndLine = destination.Count,
                iStartIndex = short_space.Length,
                iEndIndex = short_space.Length
            };

            if (this.value != null)
            {
                destination.Add(short_space + String.Format(ErrorMessages.ResourceText12(), this.GetName(), this.value));
            }
            else
            {
                destination.Add(short_space + String.Format(ErrorMessages.ResourceText13(), this.GetName()));
            }
            return true;            
        }

        public override string GetScopeName()
        {
            // Without a parent the base scope name is used; otherwise the constant reports its
            // owner's scope.
            if (this.GetParent() == null)
                return base.GetScopeName();
            return this.GetParent().GetScopeName();
        }
        #endregion
    }
}
