/*
 * Extension helpers that walk the PHP syntax tree by structure. GetFirstChild and GetLastChild
 * take the first or last element of a container's child list: statements, type members, method and
 * function bodies, switch items and cases, try and catch statements, block statements or trait
 * adaptations. Nodes without such a list fall back to GetLoopBody, which yields the single body
 * statement of foreach, for, while and ConditionalStmt nodes. SpansMultipleLines decides whether
 * an element covers more than one line. Empty child lists and unmatched node kinds yield null.
 */
using System;
using System.Linq;

using PHP.Core.AST;
using PHP.Core.AST.Analysis;

using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;

internal static class AstNodeExtensions
{
    /// <summary>
    /// Returns the one body statement of a foreach, for or while loop, or the Statement of a
    /// ConditionalStmt, and returns null for any other node kind; both child getters rely on that
    /// null to mean there is nothing to descend into.
    /// </summary>
    internal static Statement GetLoopBody(this AstNode node)
    {
        ForeachStmt foreachStmt = node as ForeachStmt;
        if (foreachStmt != null) return foreachStmt.Body;

        ForStmt forStmt = node as ForStmt;
        if (forStmt != null) return forStmt.Body;

        WhileStmt whileStmt = node as WhileStmt;
        if (whileStmt != null) return whileStmt.Body;

        ConditionalStmt conditionalStmt = node as ConditionalStmt;
        if (conditionalStmt != null) return conditionalStmt.Statement;

        return null;
    }

    internal static bool SpansMultipleLines(this LangElement e)
    {
        TypeDecl tdecl = e as TypeDecl;
        if (tdecl != null)
            return (tdecl.DeclarationBodyPosition.Line != tdecl.EntireDeclarationPosition.LastLine);

        MethodDecl mdecl = e as MethodDecl;
        if (mdecl != null)
            return (mdecl.DeclarationBodyPosition.Line != mdecl.EntireDeclarationPosition.LastLine);

        FunctionDecl fdecl = e as FunctionDecl;
        if (fdecl != null)
            return (fdecl.DeclarationBodyPosition.Line != fdecl.EntireDeclarationPosition.LastLine);

        // A trait use has no separate body position, so its whole Position is compared, exactly as
        // in the general case below.
        TraitsUse traitsUse = e as TraitsUse;
        if (traitsUse != null)
            return (traitsUse.Position.FirstLine != traitsUse.Position.LastLine);

        return e.Position.FirstLine != e.Position.LastLine;
    }

    /// <summary>
    /// Each container kind is tested in turn and its child at index 0 is returned, with the Count
    /// check returning null for an empty list. A switch yields a SwitchItem, which is itself
    /// handled further down, so callers can keep descending to the statements inside a case.
    /// </summary>
    internal static LangElement GetFirstChild(this LangElement e)
    {
        NamespaceDecl nspaceCh = e as NamespaceDecl;
        if (nspaceCh != null)
        {
            if (nspaceCh.Statements.Count <= 0)
                return null;

            return nspaceCh.Statements[0];
        }

        TypeDecl typeCh = e as TypeDecl;
        if (typeCh != null)
        {
            if (typeCh.Members.Count <= 0)
                return null;

            return typeCh.Members[0];
        }

        MethodDecl methodCh = e as MethodDecl;
        if (methodCh != null)
        {
            // Methods and functions take their children from Body rather than from a Statements
            // list.
            if (methodCh.Body.Count <= 0)
                return null;

            return methodCh.Body[0];
        }

        FunctionDecl fnCh = e as FunctionDecl;
        if (fnCh != null)
        {
            if (fnCh.Body.Count <= 0)
                return null;

            return fnCh.Body[0];
        }

        SwitchStmt switchStmt = e as SwitchStmt;
        if (switchStmt != null)
        {
            if (switchStmt.SwitchItems.Count <= 0)
                return null;

            return switchStmt.SwitchItems[0];
        }

        SwitchItem switchItem = e as SwitchItem;
        if (switchItem != null)
        {
            if (switchItem.Statements.Count <= 0)
                return null;

            return switchItem.Statements[0];
        }

        TryStmt tryStmt = e as TryStmt;
        if (tryStmt != null)
        {
            if (tryStmt.Statements.Count <= 0)
                return null;

            return tryStmt.Statements[0];
        }

        CatchItem catchItem = e as CatchItem;
        if (catchItem != null)
        {
            if (catchItem.Statements.Count <= 0)
                return null;

            return catchItem.Statements[0];
        }

        BlockStmt blockStmt = e as BlockStmt;
        if (blockStmt != null)
        {
            if (blockStmt.Statements.Count <= 0)
                return null;

            return blockStmt.Statements[0];
        }

        TraitsUse traitsUse = e as TraitsUse;
        if (traitsUse != null)
        {
            if (traitsUse.TraitAdaptationList.Count <= 0)
                return null;

            return traitsUse.TraitAdaptationList[0];
        }

        // No container kind matched, so a loop or conditional gives its only body statement and
        // anything else gives null.
        return GetLoopBody(e);
    }

    /// <summary>
    /// Mirrors GetFirstChild but indexes with Count - 1. The Count check guards an empty list,
    /// since Count - 1 would be -1 there. For example, three members give index 2.
    /// </summary>
    internal static LangElement GetLastChild(this LangElement e)
    {
        NamespaceDecl nspaceCh = e as NamespaceDecl;
        if (nspaceCh != null)
        {
            if (nspaceCh.Statements.Count <= 0)
                return null;

            return nspaceCh.Statements[nspaceCh.Statements.Count - 1];
        }

        TypeDecl typeCh = e as TypeDecl;
        if (typeCh != null)
        {
            if (typeCh.Members.Count <= 0)
                return null;

            return typeCh.Members[typeCh.Members.Count - 1];
        }

        MethodDecl methodCh = e as MethodDecl;
        if (methodCh != null)
        {
            if (methodCh.Body.Count <= 0)
                return null;

            return methodCh.Body[methodCh.Body.Count - 1];
        }

        FunctionDecl fnCh = e as FunctionDecl;
        if (fnCh != null)
        {
            if (fnCh.Body.Count <= 0)
                return null;

            return fnCh.Body[fnCh.Body.Count - 1];
        }

        SwitchStmt switchStmt = e as SwitchStmt;
        if (switchStmt != null)
        {
            if (switchStmt.SwitchItems.Count <= 0)
                return null;

            return switchStmt.SwitchItems[switchStmt.SwitchItems.Count - 1];
        }

        SwitchItem switchItem = e as SwitchItem;
        if (switchItem != null)
        {
            if (switchItem.Statements.Count <= 0)
                return null;

            return switchItem.Statements[switchItem.Statements.Count - 1];
        }

        TryStmt tryStmt = e as TryStmt;
        if (tryStmt != null)
        {
            if (tryStmt.Statements.Count <= 0)
                return null;

            return tryStmt.Statements[tryStmt.Statements.Count - 1];
        }

        CatchItem catchItem = e as CatchItem;
        if (catchItem != null)
        {
            if (catchItem.Statements.Count <= 0)
                return null;

            return catchItem.Statements[catchItem.Statements.Count - 1];
        }

        BlockStmt blockStmt = e as BlockStmt;
        if (blockStmt != null)
        {
            if (blockStmt.Statements.Count <= 0)
                return null;

            return blockStmt.Statements[blockStmt.Statements.Count - 1];
        }

        TraitsUse traitsUse = e as TraitsUse;
        if (traitsUse != null)
        {
            if (traitsUse.TraitAdaptationList.Count <= 0)
                return null;

            return traitsUse.TraitAdaptationList[traitsUse.TraitAdaptationList.Count - 1];
        }

        // Because a loop has only one body statement, GetFirstChild and GetLastChild both return
        // that same statement for it.
        return GetLoopBody(e);
    }
}
