/*
 * Builds editor symbols for class methods from four sources: a parsed method declaration, a
 * runtime routine descriptor, an XML library node and a PHPDoc method tag. Each constructor passes
 * a name, spans, a signature, an access order and an optional doc reader to the base function
 * symbol, then sets flags such as static. Once built, FindSymbols adds to the base results the
 * method's cached __METHOD__ constant, the parent's pseudo members and, for instance methods, the
 * class's this symbol. Several members cast the parent to ClassSymbol, so they expect the method
 * to sit inside a class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core.Parsers;
using PHP.Core.AST;
using PHP.Core.Reflection;
using PHP.Core;
using System.Xml;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PHP.Core.AST.Analysis
{
    #region MethodSymbol

    [Serializable]
    sealed class MethodSymbol : BaseFunctionSymbol
    {
        /// <summary>
        /// Shared zero-length array for empty method results, so no new empty array has to be
        /// allocated.
        /// </summary>
        public static readonly MethodSymbol[] EmptyMethodSymbols = new MethodSymbol[0];

        #region Construction

        /// <summary>
        /// The full span covers the whole declaration. The body span starts at the heading's end
        /// and runs to the declaration's last line and column, with zero offsets passed to
        /// Position.
        /// </summary>
        public MethodSymbol(MethodDecl/*!*/method, ClassSymbol/*!*/containingClass)
            : base(method.Name.Value, EditorHelpers.ToTextSpan(method.EntireDeclarationPosition),
                EditorHelpers.ToTextSpan(new Position(method.HeadingEndPosition.Line, method.HeadingEndPosition.Column, 0,
                     method.EntireDeclarationPosition.LastLine, method.EntireDeclarationPosition.LastColumn, 0)),
                new BaseFunctionSymbol.Signature(method.Signature),
                AccessFlagUtils.MethodOrder(method), containingClass, new PhpDocCommentReader(method))
        {
            // The static flag is only ever set here, never cleared, so a method without the Static
            // modifier keeps the base default.
            if ((method.Modifiers & PhpMemberAttributes.Static) != 0)
                SetStatic(true);

            // SetGenerated receives whether the Final modifier bit is present.
            SetGenerated((method.Modifiers & PhpMemberAttributes.Final) != 0);

            // Collection runs after the static and generated flags are already set on this symbol.
            MethodBodyCollector.Collect(this, method);

            // A missing PHPDoc block gives false, as does a block that is not marked ignored.
            SetAliasReturn((method.PHPDoc != null) && method.PHPDoc.IsIgnored);
        }

        /// <summary>
        /// Both spans are invalid and no doc reader is given. The base receives a default
        /// Signature, which is replaced right after by one built from the descriptor, with the
        /// scope dictionary passed along.
        /// </summary>
        public MethodSymbol(string name, DRoutineDesc/*!*/routine, BaseSymbol/*!*/ parent, Dictionary<string, ClassSymbol>/*!*/ scope)
            : base(name, EditorHelpers.ToTextSpan(Position.Invalid), EditorHelpers.ToTextSpan(Position.Invalid), default(Signature), AccessFlagUtils.RoutineOrder(routine), parent, null)
        {
            FunctionSignature = SignatureFromDescriptor(routine, scope);

            if (routine.IsStatic) SetStatic(true);
            SetGenerated(routine.IsFinal);
        }

        /// <summary>
        /// The name attribute is read directly, so a node without it fails with a
        /// NullReferenceException before the body runs.
        /// </summary>
        public MethodSymbol(XmlNode/*!*/ node, ClassSymbol/*!*/ containingClass)
            : base(
            node.Attributes["name"].Value,
            EditorHelpers.InvalidSpan,
            EditorHelpers.InvalidSpan,
            BaseFunctionSymbol.SignatureFromXml(node),
            AccessFlagUtils.NodeOrder(node),
            containingClass, new XmlDocCommentReader(node))
        {
            var vis = node.Attributes["visibility"];
            // Only the visibility value "private" makes the method private; as for fields, only the
            // static attribute equal to XmlData.True makes it static.
            if (vis != null && vis.Value == "private") SetTokenKind(AccessFlagUtils.WithAccessOrder((ClassMemberInfo)GetTokenKind(), PhpMemberAttributes.Private));
            if (node.Attributes[XmlData.Static] != null && node.Attributes[XmlData.Static].Value == XmlData.True) SetStatic(true);
        }

        /// <summary>
        /// The span comes from the tag's start and end with -1 offsets, and there is no body span.
        /// The access order is fixed at a public static function, whatever the tag says. The return
        /// type hint and summary are taken straight from the tag.
        /// </summary>
        internal MethodSymbol(PHPDocBlock.MethodTag tag, ClassSymbol containingClass)
            : base(tag.MethodName, EditorHelpers.ToTextSpan(new Position(tag.StartPosition.Line, tag.StartPosition.Column, -1, tag.EndPosition.Line, tag.EndPosition.Column, -1)),
            EditorHelpers.InvalidSpan,
            new Signature(new Core.AST.Signature(false, tag.Parameters.ToList<FormalParam>())),
            (int)ClassMemberInfo.Function + AccessFlagUtils.AccessOrder(PhpMemberAttributes.Static | PhpMemberAttributes.Public),
            containingClass, null)
        {
            this.doc_return_typehint = tag.TypeNames;
            this.doc_summary = tag.Description;
            SetGenerated(true);
        }

        #endregion

        /// <summary>
        /// Backing field for GetConstant; it stays null until the first call.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        ConstantSymbol _method__const;

        /// <summary>
        /// <c>__METHOD__ const</c> symbol is cached for each method, because of the references being created.
        /// </summary>
        public ConstantSymbol GetConstant()
        {
            return _method__const ?? (_method__const = new_method__Const());
        }

        ConstantSymbol new_method__Const()
        {
            // For example, class Foo and method bar give Foo, then TypeRef.Separator, then bar.
            string name = ((ClassSymbol)GetParent()).GetName() + TypeRef.Separator + this.GetName();

            // The constant is named MethodDecl.MethodConstantName, holds the composed name as its
            // value and is owned by this method.
            return new ConstantSymbol(MethodDecl.MethodConstantName, null, name, this);
        }

        public override IEnumerable<BaseSymbol> FindSymbols(DebugTreeTracer/*!*/tracer, BaseSymbol.SymbolTypes types)
        {
            var members = base.FindSymbols(tracer, types);

            if (SymbolFlags.HasFunctionOrMethod(types))   // interesting to access parent's __METHOD__ const
                members = EnumerableExtensions.Concat(members, new BaseSymbol[] { GetConstant() });

            // Pseudo members of the parent class are added whatever symbol types were requested.
            members = EnumerableExtensions.Concat(members, ((ClassSymbol)GetParent()).GetPseudoMembers());

            // The this symbol is offered only when variables are requested and the method is not
            // static.
            if (SymbolFlags.HasVariable(types) && !IsStatic())
                members = EnumerableExtensions.Concat(members, new BaseSymbol[] { ((ClassSymbol)GetParent()).GetThisSymbol() });

            return members;
        }

        public override void Visit(SymbolVisitor visitor)
        {
            Touch();
            visitor.Visit(this);
        }

        internal override string GetClassForDoc()
        {
            // Null is returned when the parent is not a class symbol, for example a
            // routine-descriptor symbol created under another parent.
            if (GetParent() is ClassSymbol)
                return ((ClassSymbol)GetParent()).GetClassForDoc();
            return null;
        }

        /// <summary>
        /// A positive indent level produces doc lines plus the signature; zero or a negative indent
        /// level delegates to the containing class.
        /// </summary>
        internal override bool CollectLines(List<string> lines, int indentLevel, BaseSymbol editorContext, out TextSpan editorSpan)
        {
            if (indentLevel > 0)
            {
                AppendDocLines(lines, indentLevel);

                string prefix = BaseSymbol.GetIndent(indentLevel);

                editorSpan = new TextSpan() { iStartIndex = prefix.Length, iStartLine = lines.Count, iEndIndex = prefix.Length, iEndLine = lines.Count };
                // The signature, with backticks turned into underscores, a newline, the resource
                // text and a final newline are added as one list entry.
                lines.Add(prefix + BuildSignatureText(true, false, true, true, true).Replace('`', '_') + Environment.NewLine + ErrorMessages.ResourceText14() + Environment.NewLine);
            }
            else
            {
                ((ClassSymbol)GetParent()).CollectLines(lines, indentLevel, editorContext, out editorSpan);
            }

            // Both branches report success.
            return true;
        }

        /// <summary>
        /// Returns variable string contructed from containing class name, method name and an appropriate separator. 
        /// </summary>
        /// <remarks>
        /// For example, if the ContainingClass.Name is Class and this.Name is Method, than returns Class::Method.
        /// </remarks>
        public override string VariableString
        {
            get
            {
                var c = GetParent() as ClassSymbol;
                // Only a dynamic containing class uses the formatted resource text with both
                // normalized names. A missing or non-dynamic class falls back to the base string.
                return (c != null && c.IsDynamic()) ?
                     String.Format(ErrorMessages.ResourceText20(), BaseSymbol.NormalizeName(c.GetName()), BaseSymbol.NormalizeName(this.GetName())) :
                     base.VariableString;
            }
        }
    }

    #endregion
}
