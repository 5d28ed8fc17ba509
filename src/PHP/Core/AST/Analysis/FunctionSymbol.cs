/*
 * Builds function symbols for global functions from a parsed declaration, a reflected routine
 * description, an XML library node, or a name with typed parameters. Every source except the
 * parsed declaration flags the symbol as a class-library function, which changes its
 * classification text. For navigation, CollectLines writes the doc lines and signature text into a
 * list and returns a span on the signature line.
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
    /// Function declaration symbol.
    /// </summary>
    [System.Serializable]
    internal sealed class FunctionSymbol : BaseFunctionSymbol
    {
        readonly bool isClassLibraryFunction = false;

        public FunctionSymbol(FunctionDecl declaration, GlobalCodeSymbol fileParent)
            : base(BaseSymbol.QualifyName(declaration.Namespace, declaration.Name),
             EditorHelpers.ToTextSpan(declaration.EntireDeclarationPosition),
             EditorHelpers.ToTextSpan(new Position(declaration.HeadingEndPosition.Line,
                 declaration.HeadingEndPosition.Column, 0, declaration.EntireDeclarationPosition.LastLine, declaration.EntireDeclarationPosition.LastColumn, 0)),
             new BaseFunctionSymbol.Signature(declaration.Signature),
             AccessFlagUtils.FunctionOrder(declaration), fileParent, new PhpDocCommentReader(declaration))
        {
            // Functions declared inside this body are collected under this symbol, and an ignored
            // PHPDoc block turns on SetAliasReturn.
            NestedFunctionCollector.Collect(this, declaration);
            this.SetAliasReturn(declaration.PHPDoc != null && declaration.PHPDoc.IsIgnored);
        }

        public FunctionSymbol(string name, DRoutineDesc desc, BaseSymbol parent, Dictionary<string, ClassSymbol>/*!*/ cache)
            : base(name, EditorHelpers.ToTextSpan(Position.Invalid), EditorHelpers.ToTextSpan(Position.Invalid), default(BaseFunctionSymbol.Signature),
            AccessFlagUtils.RoutineOrder(desc), parent, null)
        {
            // The base receives a default signature because building the real one needs the cache;
            // it is replaced right after.
            FunctionSignature = SignatureFromDescriptor(desc, cache);
            isClassLibraryFunction = true;

            // The symbol adds itself to its global code's function list, but only when a global
            // code symbol can be reached from the parent.
            if (GetGlobalCodeSymbol() != null)
                GetGlobalCodeSymbol().GetFunctions().Add(this);
        }

        //for xml library
        public FunctionSymbol(XmlNode node, LibraryDataRoot root)
            : base(node.Attributes[XmlData.Name].Value, EditorHelpers.InvalidSpan,
            EditorHelpers.InvalidSpan, BaseFunctionSymbol.SignatureFromXml(node), 72, root, new XmlDocCommentReader(node))
        {
            isClassLibraryFunction = true;
        }


        public FunctionSymbol(string name, string summary, params Tuple<string, object>[] param)
            : base(name, EditorHelpers.InvalidSpan, EditorHelpers.InvalidSpan, CreateSignature(param), 72, null, null)
        {
            isClassLibraryFunction = true;
            // The summary is stored directly, since no doc reader is attached.
            doc_summary = summary;
        }

        /// <summary>
        /// Each tuple gives a parameter name and a value tried as a System.Type; a non-Type value
        /// passes null to ToStringTypeName. Every parameter gets a null default and both flags
        /// false.
        /// </summary>
        static Signature CreateSignature(Tuple<string, object>[] param)
        {
            var paramList = new Signature.Parameter[param.Length];
            for (int i = 0; i < paramList.Length; i++)
                paramList[i] = new Signature.Parameter(param[i].Item1, EditorHelpers.ToStringTypeName(param[i].Item2 as Type), null, false, false);

            return new Signature(false, paramList);
        }

        #region Language Elements

        public override /*ast*/void Visit(SymbolVisitor visitor)
        {
            // Touch runs before the visitor sees the symbol.
            Touch();
            visitor.Visit(this);
        }

        #endregion

        #region Navigation

        internal override string GetNavigationKindAttribute()
        {
            return XmlData.Function + GetName();
        }

        internal override bool CollectLines(
            List<string> navigateTo, int requestLimit, BaseSymbol requestedSymbol, out TextSpan position)
        {
            navigateTo.Add(StringTable.Get(1632540038));
            AppendDocLines(navigateTo, requestLimit);
            // The span is empty and sits at the start of the signature line, whose index is
            // navigateTo.Count before that line is added.
            position = new TextSpan()
            {
                iStartIndex = 0,
                iStartLine = navigateTo.Count,
                iEndIndex = 0,
                iEndLine = navigateTo.Count
            };
            navigateTo.Add(BuildSignatureText(true, false, true, true, true) + StringTable.Get(1632540453) + ErrorMessages.ResourceText14() + StringTable.Get(1632540463));

            return true;
        }
        #endregion

        #region ToDocumentationString

        public override string GetClassificationTypeName()
        {
            if (isClassLibraryFunction)
            {
                // Library functions get formatted text naming global code and the normalized name;
                // parsed functions use the base text.
                return string.Format(ErrorMessages.ResourceText20(), "<em>global</em> code", BaseSymbol.NormalizeName(GetName()));
            }

            return base.GetClassificationTypeName();
        }
        #endregion
    }
}
