/*
 * Builds field symbols for class members from several sources: a parsed field declaration with
 * optional PHPDoc, a PHPDoc property tag, a reflected property description, an XML library node,
 * or just a name and position. Whatever the source, a non-empty PHPDoc type hint takes over member
 * and owner lookups through ResolveTypeHint. ResolveTypeHint resolves lazily, keeps the result and
 * fills arrayAccessObject; with no hint, both lookups go to the base object-instance logic. The
 * declaration text, built from the static flag, name and literal initializer, feeds both the
 * documentation string and the navigation line emitted by CollectLines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core;
using PHP.Core.Reflection;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.Core.Parsers;
using System.Xml;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PHP.Core.AST.Analysis
{
    /// <summary>
    /// Field declaration symbol.
    /// </summary>
	[System.Serializable]
    internal sealed class FieldSymbol : BaseObjectInstanceSymbol
    {
        #region Fields and Properties

        /// <summary>
        /// Cached result of resolving phpDocTypeHint; the reflection constructor sets it directly
        /// from the CLR member type instead.
        /// </summary>
        ClassLookup resolvedTypeInstanceVariable = null;
        readonly string phpDocTypeHint;
        /// <summary>
        /// True from the declaration-list constructor and the PropertyTag constructor, false for
        /// XML fields, and taken from the argument in the plain constructor.
        /// </summary>
        readonly bool isDeclarationSymbol;
        /// <summary>
        /// Initial value of the field, if defined in source code. Can be <B>null</B>.
        /// </summary>
        readonly Expression initialValue;
		
		/// <summary>
		/// Summary returned by GetDisplayName and appended to the documentation string; each
		/// constructor fills it from its own source.
		/// </summary>
		internal /*must be serialized*/ string summaryText;

        #endregion

        #region Construction

        /// <summary>
        /// Constructs non-static public field.
        /// </summary>
        /// <exception cref="ArgumentNullException">One of parameters is <B>null</B>.</exception>
        public FieldSymbol(FieldDeclList dl, FieldDecl field, ClassSymbol parent)
            : base(field.Name.Value, false,
            EditorHelpers.ToTextSpan(field.Position), AccessFlagUtils.FieldOrder(dl), BaseSymbol.SymbolTypes.Field, parent)
        {
            // The initializer is recorded with the naming context in effect at the field's first
            // line and column.
            this.RememberExpression(field.Initializer, parent, GetGlobalCodeSymbol().GetNamingContextAt(field.Position.FirstLine, field.Position.FirstColumn));
            initialValue = field.Initializer;

            if ((dl.Modifiers & PhpMemberAttributes.Static) != 0) this.SetStatic(true);

            isDeclarationSymbol = true;

            // PHPDoc
            if (dl.PHPDoc != null)
            {
                summaryText = dl.PHPDoc.Summary;

                // A VarTag with type names wins; otherwise a static field looks for a
                // StaticVarTag. If a VarTag without type names is found on a non-static field, tag
                // still holds it, so its description can still fill the summary below.
                PHPDocBlock.TypeVarDescTag tag = null;
                if ((tag = dl.PHPDoc.GetElement<PHPDocBlock.VarTag>()) != null && tag.TypeNames != null)
                {
                    phpDocTypeHint = tag.TypeNames;
                }
                else if (IsStatic())
                {
                    if ((tag = dl.PHPDoc.GetElement<PHPDocBlock.StaticVarTag>()) != null)
                        phpDocTypeHint = tag.TypeNames;
                }

                // The tag description is used only when the block summary is null, empty or
                // whitespace. For example, a block with no summary and a tag described 'Items'
                // gives summaryText 'Items'.
                if (tag != null && string.IsNullOrWhiteSpace(summaryText))
                    summaryText = tag.Description;

                // Resolved eagerly here, unlike the lazy calls in the lookup methods, so
                // arrayAccessObject is set as soon as the symbol exists, provided resolution
                // succeeds.
                ResolveTypeHint();
            }
        }

        /// <summary>
        /// Creates field declaration symbol (a dummy conscructor for this, useful).
        /// </summary>
        /// <param name="name">Field name (WITHOUT $ sign).</param>
        /// <param name="position">Position of the declaration.</param>
        /// <param name="isDeclaration"><B>True</B> if the node really declares the symbol.</param>
        public FieldSymbol(string name, Position position, bool isDeclaration, BaseSymbol parent)
            : base(name, false, EditorHelpers.ToTextSpan(position), 102, SymbolTypes.Field, parent)
        {
            // The caller decides whether this counts as a declaration; the PropertyTag
            // constructor, for example, passes true.
            this.isDeclarationSymbol = isDeclaration;
        }
        
        /// <summary>Used in MagicMethods symbols.</summary>
        /// <param name="ptag">phpDoc style declaration having property</param>
        /// <param name="parent">A class where its members will be created.</param>
        /// <exception cref="NullReferenceException">One of parameters is <B>null</B>.</exception>
        internal FieldSymbol(PHPDocBlock.PropertyTag ptag, ClassSymbol parent)
            : this(ptag.VariableName.Substring(1),
            new Position(ptag.StartPosition.Line, ptag.StartPosition.Column, -1, ptag.EndPosition.Line, ptag.EndPosition.Column, -1), true, parent)
        {
            // The tag's variable name reaches the base with its first character dropped, so
            // '$title' becomes 'title'. The description always replaces the summary, even when it
            // is null.
            summaryText = ptag.Description;
            if (ptag.TypeNames != null)
            {
                phpDocTypeHint = ptag.TypeNames;
                ResolveTypeHint();
            }
        }

        /// <summary>Create a field symdol from a reflection description.</summary>
        public FieldSymbol(string name, DPropertyDesc desc, bool isDeclaration, ClassSymbol parent, Dictionary<string, ClassSymbol>/*!*/ cache)
            : this(name, Position.Invalid, isDeclaration, parent)
        {
            if (desc.IsStatic) this.SetStatic(true);

            // prepare the type of inner field:
            System.Type type = null;
            if (desc.Member is PhpField)
            {
                type = null;
            }

            // Only CLR fields and CLR properties with a real property yield a CLR type. A PhpField
            // leaves type null, so no instance is pre-resolved.
            if (desc.Member is ClrField)
            {
                if (desc.ClrField.FieldInfo != null) type = desc.ClrField.FieldInfo.FieldType;
            }
            else if (desc.Member is ClrProperty && desc.ClrProperty.RealProperty != null)
            {
                type = desc.ClrProperty.RealProperty.PropertyType;
            }

            if (type != null)
            {
                // The CLR type is mapped to a class symbol through LibraryLoader using the
                // caller's cache; if no symbol is found, the field stays unresolved.
                // phpDocTypeHint stays null here, so the lookup overrides below take the base path
                // regardless of this instance.
                ClassSymbol classSymbol = LibraryLoader.GetClassSymbol(type, GetGlobalCodeSymbol() as LibraryDataRoot, cache);
                if (classSymbol != null)
                    resolvedTypeInstanceVariable = new ClassInstance(classSymbol, null, null);
            }
        }

        /// <summary>
        /// Constructs non-static public field.
        /// </summary>
        /// <exception cref="ArgumentNullException">One of parameters is <B>null</B>.</exception>
        public FieldSymbol(XmlNode node, ClassSymbol parent)
            : base(node.Attributes[XmlData.Name].Value, true,
            EditorHelpers.InvalidSpan, AccessFlagUtils.FieldNodeOrder(node), BaseSymbol.SymbolTypes.Field, parent)
        {
            // Only the first Summary element child is used, trimmed; later children are skipped.
            foreach (XmlNode n in node.ChildNodes)
                if (n.NodeType == XmlNodeType.Element && n.Name == XmlData.Summary)
                {
                    summaryText = n.InnerText.Trim();
                    break;
                }
            // The field is static only when the Static attribute exists and equals XmlData.True;
            // any other value leaves it non-static.
            if (node.Attributes[XmlData.Static] != null && node.Attributes[XmlData.Static].Value == XmlData.True)
                this.SetStatic(true);
        }

        /// <summary>
        /// Resolves the hint once and caches it; null results are retried on later calls. A
        /// successful result also sets arrayAccessObject to its owner.
        /// </summary>
        ClassLookup ResolveTypeHint()
        {
            if (resolvedTypeInstanceVariable == null)
            {
                resolvedTypeInstanceVariable = ResolveVariable(phpDocTypeHint, false);

                if (resolvedTypeInstanceVariable != null)
                    arrayAccessObject = resolvedTypeInstanceVariable.GetOwner();
            }
            return resolvedTypeInstanceVariable;
        }
        #endregion

        #region Voting

        /// <summary>
        /// Here resolution happens before the cycle check. A hint that does not resolve, or that
        /// re-enters this symbol, yields an empty group rather than falling back to the base
        /// lookup.
        /// </summary>
        public override SymbolGroup LookupMembers(DebugTreeTracer tracer, HashSet<object> callStack)
        {
            // type hint has the highest priority
            if (string.IsNullOrEmpty(phpDocTypeHint))
                return base.LookupMembers(tracer, callStack);

            var x = ResolveTypeHint();
            if (x != null && callStack.Add(this))
            {
                var target = x.LookupMembers(tracer, callStack);
                return new SymbolGroup(target.Symbols, target.Kind, 32);
            }
            return SymbolGroup.CreateEmpty();
        }

        /// <summary>
        /// With a hint, the owner comes only from the resolved hint; an unresolved hint gives null,
        /// not the base owner.
        /// </summary>
        public override ClassLookup GetOwner()
        {
            if (string.IsNullOrEmpty(phpDocTypeHint))
                return base.GetOwner();

            var x = ResolveTypeHint();
            if (x == null)
                return null;
            return x.GetOwner();
        }
        #endregion

        public override bool IsDeclarationSymbol
        {
            get
            {
                return isDeclarationSymbol;
            }
        }

        public override void SetMetaSymbol(bool value)
        {
            // A declared field stays listed when a member of it is set through $this.
            if (!isDeclarationSymbol)
                base.SetMetaSymbol(value);
        }

        /// <summary>
        /// Made of an optional '$' for static fields, a table string, the name, and ' = literal'
        /// when the initializer has literal text. A null literal adds nothing, because
        /// concatenating null gives an empty string. For example, field count with literal 0 ends
        /// in 'count = 0'.
        /// </summary>
        public string GetDeclarationText()
        {
            string iv = EditorHelpers.GetLiteralText(initialValue);
            return (IsStatic() ? "$" : "") + StringTable.Get(1632540422) + GetName() + (iv == null ? null : " = " + iv);
        }

        #region ToDocumentationString

        public override string GetDisplayName()
        {
            // Returns the summary alone, not the field name; it is null when no source supplied
            // one.
            return summaryText;
        }

        public override string GetDocumentationString()
        {
            // For example, summary 'Counter' gives the declaration text followed by ': Counter'.
            return string.IsNullOrEmpty(summaryText) ? GetDeclarationText() : GetDeclarationText() + ": " + summaryText;
        }
        #endregion

        #region Language Elements

        public override /*ast*/void Visit(SymbolVisitor visitor)
        {
            visitor.Visit(this);
        }

        #endregion

        #region Navigation

        internal override string GetNavigationKindAttribute()
        {
            // A field takes the navigation kind of its class; a field outside a class has none.
            var classSym = GetParent() as ClassSymbol;
            if (classSym != null)
                return classSym.GetNavigationKindAttribute();

            return null;
        }
        internal override bool CollectLines(
            List<string> lines, int indentLevel, BaseSymbol requestedSymbol, out TextSpan span)
        {
            // With indentation, the field emits one line and a span on it. At level zero it
            // renders the whole parent class instead, which requires the parent to be a
            // ClassSymbol.
            if (indentLevel > 0)
            {
                string s = GetDeclarationText();
                // The span's line is lines.Count before the Add, that is, the index of the line
                // about to be added. It covers columns 4 to 4 plus the text length, so a
                // 12-character declaration spans 4 to 16.
                span = new TextSpan()
                {
                    iStartIndex = 4,
                    iStartLine = lines.Count,
                    iEndIndex = 4 + s.Length,
                    iEndLine = lines.Count
                };
                lines.Add(GetIndent(indentLevel) + s + StringTable.Get(1632540080));

            }
            else
                ((ClassSymbol)GetParent()).CollectLines(lines, indentLevel, requestedSymbol, out span);

            // Reports success whichever branch ran.
            return true;
        }

    #endregion

        public override string GetClassificationTypeName()
        {
            // Fields without a parent use the base classification; otherwise they inherit the
            // parent's.
            if (GetParent() == null)
                return base.GetClassificationTypeName();

            return GetParent().GetClassificationTypeName();
        }
    }
}
