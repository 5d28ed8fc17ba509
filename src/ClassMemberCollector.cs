/*
 * Fills a class symbol with its members by walking the class declaration. Fields, constants and
 * trait uses are added first, in declaration order, and then every method. As a result, each
 * MethodSymbol is created after the class's fields and constants are already in place. Method
 * bodies are not walked here; each method becomes a symbol built from its declaration alone.
 * Collect is the entry point and creates a new walker for each call.
 */
using System.Collections.Generic;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;

/// <summary>
/// Walks through type symbol and collects members (fields, constants, methods).
/// </summary>
internal sealed class ClassMemberCollector : VariableBindingVisitor
{
    public ClassMemberCollector(ClassSymbol type) : base(type)
    {
    }

    private ClassSymbol TypeSymbol { get { return (ClassSymbol)this.CurrentSymbol; } }

    private GlobalCodeSymbol ModuleSymbol { get { return (GlobalCodeSymbol)this.CurrentSymbol.GetParent(); } }

    public static void Collect(ClassSymbol type, LangElement node)
    {
        node.VisitMe(new ClassMemberCollector(type));
    }

    public override void VisitTypeDecl(TypeDecl node)
    {
        var members = node.Members;

        // walk class members in the order they are defined:
        List<MethodDecl> methods = null;
        int membersCount = members.Count;
        for (int i = 0; i < membersCount; i++)
        {
            var member = members[i];
            var memberType = member.GetType();
            // Only members whose runtime type is exactly MethodDecl are deferred; any other member
            // type, including a subclass of it, is visited in place.
            if (memberType == typeof(MethodDecl))
            {
                // defer methods visit after all other members
                if (methods == null)
                    methods = new List<MethodDecl>();
                methods.Add((MethodDecl)member);
            }
            else
            {
                // Fields, constants and trait uses reach the overrides below through this call.
                member.VisitMe(this);
            }
        }

        // methods
        if (methods != null)
        {
            membersCount = methods.Count;
            for (int i = 0; i < membersCount; i++)
            {
                methods[i].VisitMe(this);
            }
        }
    }

    public override void VisitMethodDecl(MethodDecl node)
    {
        // The base visit is not called, so this collector never walks the statements of a method
        // body.
        TypeSymbol.AddMethod(new MethodSymbol(node, TypeSymbol));
    }

    public override void VisitFieldDeclList(FieldDeclList node)
    {
        foreach (var field in node.Fields)
        {
            // Each field in one declaration list gets its own symbol, and all of them share the
            // list node.
            this.TypeSymbol.AddField(new FieldSymbol(node, field, this.TypeSymbol));
        }
    }

    public override void VisitConstDeclList(ConstDeclList node)
    {
        foreach (var cnst in node.Constants)
        {
            this.TypeSymbol.AddField(new ConstantSymbol(node, cnst, TypeSymbol));
        }
    }

    public override void VisitTraitsUse(TraitsUse node)
    {
        // Only uses that name at least one trait are kept, and the whole node is stored rather
        // than the individual trait names.
        if (node != null && node.TraitsList != null && node.TraitsList.Count > 0)
        {
            TypeSymbol.GetTraitUses().Add(node);
        }
    }
}
