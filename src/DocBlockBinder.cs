/*
 * Binds the file's top-level declarations to the module symbol and settles which doc comments
 * belong to which element. VisitGlobalCode copies the source unit's aliases, loads every doc block
 * of the file into a set and walks the tree. Each doc block claimed by a function, class, class
 * member, constant list or namespace, or matched by GetDocBlock, is taken out of the set. Blocks
 * still left afterwards are floating, and AnalyseFloatingPhpDocs turns their global or var tags
 * into variable symbols in the scope that contains them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;
using PHP.Core.Reflection;
using static PHP.VisualStudio.PhalangerLanguageService.PhpLanguage;

/// <summary>
/// Walks global module AST and collects declarations (namespaces, functions, class interface, constants, ...).
/// Methods in type symbols are not analyzed.
/// </summary>
internal sealed class DocBlockBinder : VariableBindingVisitor
{
    /// <summary>
    /// Null until VisitGlobalCode fills it; the set only shrinks while the tree is walked, and
    /// whatever remains at the end is treated as floating.
    /// </summary>
    HashSet<PHPDocBlock> _phpdocs;  // associates PHPDocs with corresponding AST elements

    public DocBlockBinder(GlobalCodeSymbol moduleScope) : base(moduleScope)
    {
    }

    private GlobalCodeSymbol ModuleScope => (GlobalCodeSymbol)CurrentSymbol;

    private void RemovePHPDoc(PHPDocBlock phpdoc)
    {
        if (phpdoc != null)
        {
            _phpdocs.Remove(phpdoc);
        }
    }

    public static void Bind(GlobalCodeSymbol moduleScope, LangElement node)
    {
        node.VisitMe(new DocBlockBinder(moduleScope));
    }

    public override void VisitGlobalCode(GlobalCode node)
    {
        // update Aliases
        if (node.SourceUnit?.Aliases != null)
        {
            foreach (var item in node.SourceUnit.Aliases)
            {
                this.ModuleScope.GetAliases().Add(item.Key, item.Value);
            }
        }

        var cfile = (ICommentSource)this.CurrentSymbol;
        // The set must be filled before the base walk, because GetDocBlock and RemovePHPDoc read
        // it during that walk.
        _phpdocs = new HashSet<PHPDocBlock>(cfile.GetPhpDocBlocks());

        base.VisitGlobalCode(node);

        // PHPDocBlock objects without corresponding AST element:
        if (_phpdocs.Count > 0)
            this.AnalyseFloatingPhpDocs(_phpdocs);
    }

    /// <summary>
    /// Analyses phpdocs without corresponding element.
    /// </summary>
    private void AnalyseFloatingPhpDocs(IEnumerable<PHPDocBlock> phpdocs)
    {
        if (phpdocs == null) return;

        foreach (var phpdoc in phpdocs)
        {
            string varname = null;
            PHPDocBlock.TypeVarDescTag tag = null;

            // The scope is found from the doc block's own start (zero-based, as the resolver takes
            // it), so a floating block binds to whatever symbol contains that point.
            var currentSymbol = SymbolResolver.FindBest(this.ModuleScope, phpdoc.Position.FirstLine - 1, phpdoc.Position.FirstColumn - 1);
            var scope = CompletionVisitor.FindAncestorOrSelf<SymbolTableEntry>(currentSymbol);
            // At global scope a global tag names the variable, and the name tag's variable is used
            // when the global tag gives none.
            if (scope is GlobalCodeSymbol)
            {
                // global variable
                var tag_g = phpdoc.GetElement<PHPDocBlock.GlobalTag>();
                if (tag_g != null)
                {
                    varname = tag_g.VariableName;
                    if (varname == null)
                    {
                        var tag_name = phpdoc.GetElement<PHPDocBlock.NameTag>();
                        if (tag_name != null)
                            varname = tag_name.VariableName;
                    }
                    tag = tag_g;
                }
            }
            else if (scope is BaseFunctionSymbol)
            {
                // doc:var from function body:
                var tag_v = phpdoc.GetElement<PHPDocBlock.VarTag>();
                if (tag_v?.TypeNames != null)  //only if Type is specified
                {
                    varname = tag_v.VariableName;
                    tag = tag_v;
                }
            }

            // The name must be longer than one character, so a bare "$" is rejected; leading
            // dollar signs are stripped before the symbol is made, so "$count" becomes "count".
            if (tag != null && varname != null && varname.Length > 1)
            {
                scope.AddVariable(new DocumentedVariableSymbol(varname.TrimStart('$'), phpdoc, tag, currentSymbol));
            }
        }
    }

    protected override PHPDocBlock GetDocBlock(LangElement node)
    {
        if (_phpdocs != null && _phpdocs.Count > 0)
        {
            foreach (var phpdoc in _phpdocs)
            {
                if (phpdoc.Position.LastLine == node.Position.FirstLine - 1)
                {
                    RemovePHPDoc(phpdoc);
                    return phpdoc;
                }
            }
        }

        // default lookup in AST
        return base.GetDocBlock(node);
    }

    public override void VisitFunctionDecl(FunctionDecl node)
    {
        // The base visit is not called, so the function body is not walked here.
        this.ModuleScope.AddFunction(new FunctionSymbol(node, this.ModuleScope));

        RemovePHPDoc(node.PHPDoc);
    }

    public override void VisitTypeDecl(TypeDecl node)
    {
        // Class members are not walked here; only their doc blocks are removed below, so they are
        // not treated as floating.
        this.ModuleScope.GetClasses().Add(new ClassSymbol(node, this.ModuleScope));

        RemovePHPDoc(node.PHPDoc);

        var members = node.Members;
        for (int i = 0; i < members.Count; i++)
        {
            if (members[i] is IHasPhpDoc hasphpdoc)
            {
                RemovePHPDoc(hasphpdoc.PHPDoc);
            }
        }
    }

    public override void VisitGlobalConstDeclList(GlobalConstDeclList node)
    {
        if (node.Constants != null)
        {
            // Every constant in the list shares the list's one doc summary, or null when the list
            // has no doc block.
            var summary = node.PHPDoc != null ? node.PHPDoc.Summary : null;

            foreach (var con in node.Constants)
            {
                // Null entries in the constants list are skipped.
                if (con != null)
                {
                    this.ModuleScope.GetConstants().Add(new ConstantSymbol(((DMember)con.Constant).FullName, summary, con.Initializer, node.Position, this.ModuleScope));
                }
            }
        }

        RemovePHPDoc(node.PHPDoc);
    }

    public override void VisitNamespaceDecl(NamespaceDecl node)
    {
        this.ModuleScope.GetNamespaces().Add(node);

        // The base visit walks the namespace body, so declarations inside it are bound too.
        base.VisitNamespaceDecl(node);

        RemovePHPDoc(node.PHPDoc);
    }
}
