/*
 * Walks the syntax tree of one symbol's body and turns variable uses into symbols that later
 * lookups can type. Assignments, foreach, catch and global statements each resolve their target
 * through the EvalExternalSuperType overloads. These overloads dispatch on the exact node type and
 * recurse through member-of chains, then attach the source expression with RememberExpression for
 * later inference. New variables go into the nearest SymbolTableEntry at or above CurrentSymbol.
 * Calls to one named function add constants to the file's GlobalCodeSymbol, which also records
 * include targets.
 */
using System;
using System.Collections.Generic;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.AST.Analysis;

internal abstract class VariableBindingVisitor : TreeVisitor
{
    /// <summary>
    /// Symbol whose body is being walked; set once in the constructor, it is the scope new
    /// variables, parameters and constants are tied to and the start of each FindAncestorOrSelf
    /// search.
    /// </summary>
    protected readonly BaseSymbol CurrentSymbol;

    protected VariableBindingVisitor(BaseSymbol current)
    {
        this.CurrentSymbol = current;
    }

    /// <summary>
    /// Adds var to the nearest SymbolTableEntry at or above parent and returns it. If either
    /// argument is null nothing is added and null comes back; if no such ancestor exists var is
    /// still returned, just not registered anywhere.
    /// </summary>
    internal static BaseSymbol RegisterSymbol(BaseSymbol parent, BaseSymbol var)
    {
        if (var == null || parent == null)
            return null;

        SymbolTableEntry tmp = CompletionVisitor.FindAncestorOrSelf<SymbolTableEntry>(parent);
        if (tmp != null)
            tmp.AddVariable(var);

        return var;
    }

    #region External super type evaluation

    private ClassLookup EvalExternalSuperType(VarLikeConstructUse node, Expression value_for_default, SymbolTableEntry container)
    {
        if (node != null)
        {
            // Types are compared exactly, so a subclass of these three node types, or any other
            // var-like construct, yields null.
            if (node.GetType() == typeof(DirectVarUse))
                return EvalExternalSuperType((DirectVarUse)node, value_for_default, container);
            else if (node.GetType() == typeof(ItemUse))
                return EvalExternalSuperType((ItemUse)node, value_for_default, container);
            else if (node.GetType() == typeof(DirectStFldUse))
                return EvalExternalSuperType((DirectStFldUse)node, value_for_default, container);
        }

        return null;
    }
    
    private ClassLookup EvalExternalSuperType(DirectStFldUse node, Expression value_for_default, SymbolTableEntry container)
    {
        QualifiedName name = ((StaticFieldUse)node).TypeName.QualifiedName;
        // For self and static a static meta field named after the property is added to the
        // enclosing class and returned; for parent, outside a class, or with any other class name
        // the result is null.
        if (name.IsSelfClassName || name.IsParentClassName || name.IsStaticClassName)
        {
            ClassSymbol current_type = CompletionVisitor.FindAncestorOrSelf<ClassSymbol>(this.CurrentSymbol);
            if (current_type != null)
            {
                FieldSymbol field_symbol = new FieldSymbol(node.PropertyName.Value, node.Position, false, current_type);
                field_symbol.SetMetaSymbol(true);
                field_symbol.SetStatic(true);

                if (name.IsSelfClassName || name.IsStaticClassName)
                    current_type.AddField(field_symbol);
                else
                    return null;

                return field_symbol;
            }
        }

        return null;
    }

    private ClassLookup EvalExternalSuperType(ItemUse node, Expression value_for_default, SymbolTableEntry container)
    {
        if (container == null)
            return null;

        if (node == null)
            return null;

        // Each call has its own index stack, so indexes left by an early exit, or taken by the
        // nested call for a member-of chain, never reach another chain.
        Stack<Expression> indexes = new Stack<Expression>();

        // Collects all indexes until the array is a normal DirectVarUse node.
        VarLikeConstructUse current = node.Array;
        // For $a[1][2] the outer node pushes 2, the loop steps to the inner node and pushes 1, and
        // stops with current at $a and recentNode at the inner item use, so indexes pop innermost
        // first: 1, then 2.
        ItemUse recentNode = node;
        indexes.Push(recentNode.Index);
        while (current != null && current.GetType() == typeof(ItemUse))
        {
            recentNode = (ItemUse)current;
            indexes.Push(recentNode.Index);
            current = recentNode.Array;
        }

        ClassLookup varSymbol = null;
        // Without a member-of prefix the base is either the special alias array or an ordinary
        // expression; with one, only a plain variable base is handled and any other shape leaves
        // varSymbol null.
        if (node.IsMemberOf == null)
        {
            // An alias access becomes a direct variable named by its key, resolved in the file's
            // global code rather than the given container; a non-literal key gives an empty name,
            // which is rejected just below.
            DirectVarUse directVar = GetItemVariable(recentNode);
            if (directVar != null)
            {
                // > $arrayDirectVarUse[x1][x2][x3]

                VariableName varName = directVar.VarName;
                if (string.IsNullOrEmpty(varName.Value))
                    return null;

                // The innermost index was turned into the variable's name, so it is not an array
                // subscript and is dropped.
                indexes.Pop();
                varSymbol = EvalExternalSuperType(directVar, value_for_default, this.CurrentSymbol.GetGlobalCodeSymbol());
            }
            else
            {
                // > $funcCallExArrays()[x1][x2][x3]

                // Normal handling for remaining cases.
                varSymbol = EvalExternalSuperType(current, null, container);
            }
        }
        else if (current is DirectVarUse)
        {
            // The object chain is resolved first and marked meta, then a dynamic field named after
            // the base variable is added to it; a null chain ends the whole evaluation.
            var varNodeIsMemberOf = EvalExternalSuperType(node.IsMemberOf, null, container);
            if (varNodeIsMemberOf == null)
                return null;

            ((BaseSymbol)varNodeIsMemberOf).SetMetaSymbol(true);
            varSymbol = varNodeIsMemberOf.AddDynamicField(((DirectVarUse)current).VarName.Value, ((LangElement)current).Position) as ClassLookup;
        }

        // Evaluates all remaining member indexes.
        while (varSymbol != null && indexes.Count > 0)
        {
            string key = GetIndexKeyValue(indexes.Pop());
            if (key != null)
            {
                var keys = varSymbol.EnsureArrayKeys();
                if (keys != null)
                    keys.Add(key);
            }

            // Each remaining index takes one GetOwner step, so $a[1][2] ends two steps past $a's
            // symbol, or at null if the chain runs out, which also ends the loop.
            varSymbol = varSymbol.GetOwner();
        }

        return varSymbol;
    }

    /// <summary>
    /// Gets a string value of an index expression.
    /// </summary>
    /// <param name="expression">Expression to evaluate.</param>
    /// <returns>Always <b>null</b>; index values are not evaluated.</returns>
    private static string GetIndexKeyValue(Expression expression)
    {
        return null;
    }

    private ClassLookup EvalExternalSuperType(DirectVarUse node, Expression value_for_default, SymbolTableEntry container)
    {
        if (container == null)
            return null;

        if (node == null)
            return null;

        ClassLookup result = null;
        if (node.IsMemberOf == null)
        {
            // Superglobals get no symbol and yield null.
            if (IsAutoGlobalVariable(node))
                return null;

            VariableName varName = node.VarName;
            bool isThis = varName.IsThisVariableName;
            // $this, when the current symbol's parent is a class, reuses that class's single this
            // symbol instead of creating a new variable.
            if (isThis && this.CurrentSymbol.GetParent() is ClassSymbol)
            {
                result = ((ClassSymbol)this.CurrentSymbol.GetParent()).GetThisSymbol();
            }
            else
            {
                VariableSymbol variable = new VariableSymbol(node, (BaseSymbol)container);
                // The new variable is marked same-file-only when it is $this outside a class or
                // has no assigned value, as for foreach, catch and global targets; an assignment
                // leaves the mark off.
                variable.SetSameFileOnly(isThis || value_for_default == null);
                result = variable;
                container.AddVariable((BaseSymbol)result);
            }
        }
        else
        {
            // For $obj->x the owner is resolved recursively and marked meta, then x is added as a
            // dynamic field, also meta when no value is assigned; a field that is not a
            // BaseObjectInstanceSymbol gives null.
            ClassLookup owner = EvalExternalSuperType(node.IsMemberOf, null, container);
            if (owner != null)
            {
                ((BaseSymbol)owner).SetMetaSymbol(true);
                BaseSymbol field = owner.AddDynamicField(node.VarName.Value, node.Position);
                if (field != null && value_for_default == null)
                    field.SetMetaSymbol(true);

                result = field as BaseObjectInstanceSymbol;
            }
        }

        return result;
    }

    /// <summary>
    /// If a var-like construct use is combined by an item use returns the original direct var use.
    /// </summary>
    /// <param name="node">An item use node.</param>
    /// <returns>The original direct variable usage or <B>null</b>.</returns>
    internal static DirectVarUse GetItemVariable(ItemUse node)
    {
        // Matches only a plain, non-member variable whose name equals a StringTable name, indexed
        // directly, with no member-of on the item use either.
        if(node.IsMemberOf == null && node.Array.IsMemberOf == null &&
            node.Array is DirectVarUse && ((DirectVarUse)node.Array).VarName.Value == StringTable.GetString(1632540241))
        {
            string aliasName;
            // A string literal key becomes the alias name; any other key gives an empty name,
            // which the ItemUse overload turns into null.
            if (node.Index is StringLiteral)
                aliasName = (string)((StringLiteral)node.Index).Value;
            else
                aliasName = string.Empty;

            return new DirectVarUse(node.Position, aliasName);
        }

        return null;
    }

    /// <summary>
    /// Checks whether an expression is a direct variable use of an automatic global.
    /// </summary>
    /// <param name="node">Node to check. <B>Null</b> is allowed.</param>
    /// <returns><B>True</b> if the expression is an automatic global variable usage.</returns>
    internal static bool IsAutoGlobalVariable(VarLikeConstructUse node)
    {
        // Only a plain variable with no member-of prefix can count; null, member uses and other
        // construct kinds give false.
        if (node != null && node.IsMemberOf == null)
        {
            DirectVarUse directVar;
            if ((directVar = node as DirectVarUse) != null)
                return directVar.VarName.IsAutoGlobal;
        }

        return false;
    }

    #endregion

    public override void VisitFormalParam(FormalParam node)
    {
        BaseSymbol variable_symbol;

        // Inside a function or method the parameter becomes a ParameterSymbol tied to it; anywhere
        // else it is registered as an ordinary variable of the current symbol.
        if (this.CurrentSymbol is BaseFunctionSymbol)
            variable_symbol = new ParameterSymbol(node, (BaseFunctionSymbol)this.CurrentSymbol);
        else
            variable_symbol = new VariableSymbol(node.Name.Value, node.Position, this.CurrentSymbol);

        RegisterSymbol(this.CurrentSymbol, variable_symbol);
    }

    private void EvalExternalSuperType(AssignEx node, Expression value) // Variables and fields
    {
        // Both reference and value assignments end here; a null target or value is ignored. The
        // target is resolved in the nearest SymbolTableEntry with the value as default, so a plain
        // variable is not marked same-file-only.
        if (node.LValue == null || value == null)
            return;

        var variable = EvalExternalSuperType((VarLikeConstructUse)node.LValue, value, CompletionVisitor.FindAncestorOrSelf<SymbolTableEntry>(this.CurrentSymbol));
        if (variable != null && value != null)
        {
            // An array literal is split into its elements; any other value is remembered with the
            // file's naming context at the assignment's position.
            if (value.GetType() == typeof(ArrayEx))
                EvalExternalOfArray(variable, (ArrayEx)value);
            else
                variable.RememberExpression(value, this.CurrentSymbol, this.CurrentSymbol.GetGlobalCodeSymbol().GetNamingContext(node.Position));
        }
    }

    private void EvalExternalOfArray(ClassLookup parent, ArrayEx value)
    {
        // Analyze the array creation for child elements.
        List<Item> arrayItems = value.Items;
        int arrayItemCount = arrayItems.Count;
        // An empty array literal adds nothing.
        if (arrayItemCount == 0)
            return;

        ClassLookup childContainer = null;
        NamingContext childContext = this.CurrentSymbol.GetGlobalCodeSymbol().GetNamingContext(value.Position);
        for (int i = 0; i < arrayItemCount; i++)
        {
            Expression itemValue;
            // Items that are not ValueItem are taken as RefItem and contribute the referenced
            // expression.
            ValueItem valueItem = arrayItems[i] as ValueItem;
            if (valueItem != null)
                itemValue = valueItem.ValueExpr;
            else
                itemValue = ((RefItem)arrayItems[i]).RefToGet;

            // Literal elements are skipped; for $a = [1, $b] only $b is remembered, on the owner
            // of $a's lookup.
            if (itemValue != null && !(itemValue is Literal))
            {
                if (childContainer == null)
                {
                    // The owner is fetched once, on the first non-literal element; if parent has
                    // none the whole method stops, leaving later elements unrecorded.
                    childContainer = parent.GetOwner();
                    if (childContainer == null)
                        return;
                }

                // A nested array literal recurses with the owner as parent, so its elements land
                // one GetOwner step further.
                if (itemValue.GetType() == typeof(ArrayEx))
                    EvalExternalOfArray(childContainer, (ArrayEx)itemValue);
                else
                    childContainer.RememberExpression(itemValue, this.CurrentSymbol, childContext);
            }
        }
    }

    /// <summary>
    /// Neither assignment visit calls the base visit, so the assignment's sub-expressions are not
    /// walked by this visitor.
    /// </summary>
    public override void VisitRefAssignEx(RefAssignEx node)
    {
        EvalExternalSuperType(node, node.RValue); // Variables and fields
    }

    public override void VisitValueAssignEx(ValueAssignEx node)
    {
        EvalExternalSuperType(node, node.RValue); // Variables and fields
    }

    public override void VisitDirectVarUse(DirectVarUse node)
    {
        base.VisitDirectVarUse(node);
    }

    public override void VisitEvalEx(EvalEx node)
    {
        base.VisitEvalEx(node);
    }

    public override void VisitDirectFcnCall(DirectFcnCall node)
    {
        // Constant registration runs before the base visit walks the call.
        TryDefineConstant(node); // Constant declaration

        base.VisitDirectFcnCall(node);
    }

    /// <summary>
    /// Retrieves the PHPDoc comment for the node.
    /// </summary>
    /// <param name="node">Node.</param>
    /// <returns>PHPDoc comment.</returns>
    protected virtual PHPDocBlock GetDocBlock(LangElement node)
    {
        // Returns null here, so constants get no summary unless a subclass supplies the doc block.
        return null;
    }

    /// <summary>
    /// Registers a constant declared by a function call.
    /// </summary>
    /// <param name="node">Node.</param>
    /// <returns>True if the call defines a constant.</returns>
    protected bool TryDefineConstant(DirectFcnCall node)
    {
        if (node.IsMemberOf == null)
        {
            QualifiedName name = node.QualifiedName;
            // Only a plain, non-member call with a simple name that ordinally equals a StringTable
            // name qualifies.
            if (name.IsSimpleName)
            {
                if (StringTable.GetString(1632540255).Equals(node.QualifiedName.Name.Value, StringComparison.Ordinal))
                {
                    // With no arguments nothing is registered, yet the method still returns true.
                    if (node.CallSignature.Parameters.Count >= 1)
                    {
                        Expression parameter0 = node.CallSignature.Parameters[0].Expression;
                        Expression parameter1 = node.CallSignature.Parameters.Count >= 2 ? node.CallSignature.Parameters[1].Expression : null;
                        StringLiteral constantName = parameter0 as StringLiteral;

                        // Only a string literal first argument names a constant; the second
                        // argument, or null if absent, is kept as its value and the first
                        // argument's position as its position. A variable as first argument adds
                        // nothing but still returns true.
                        if (constantName != null)
                        {
                            GlobalCodeSymbol file_symbol = this.CurrentSymbol.GetGlobalCodeSymbol();
                            PHPDocBlock documentation = this.GetDocBlock(node);
                            file_symbol.GetConstants().Add(new ConstantSymbol((string)constantName.Value,
                                documentation != null ? documentation.Summary : null,
                                parameter1, ((LangElement)node.CallSignature.Parameters[0]).Position, file_symbol));
                        }
                    }

                    return true;
                }
            }
        }

        return false;
    }        

    public override void VisitForeachStmt(ForeachStmt node)
    {
        // The key variable is created with no value. The value variable remembers the enumeree
        // wrapped in an ItemUse, so its type is taken as an element of what is iterated. Only the
        // body is visited afterwards, not the enumeree or the loop variables.
        SymbolTableEntry node_cont = CompletionVisitor.FindAncestorOrSelf<SymbolTableEntry>(this.CurrentSymbol);

        VariableUse keyVariable;
        if (node.KeyVariable != null)
        {
            keyVariable = node.KeyVariable.Variable;
            if (keyVariable != null)
                EvalExternalSuperType((VarLikeConstructUse)keyVariable, null, node_cont);
        }

        ItemUse enumereeItemUse = TransformToItemUse(node.Enumeree);
        var valueVariable = EvalExternalSuperType((VarLikeConstructUse)node.ValueVariable.Variable, null, node_cont);
        if (valueVariable != null && enumereeItemUse != null)
            valueVariable.RememberExpression(enumereeItemUse, this.CurrentSymbol, this.CurrentSymbol.GetGlobalCodeSymbol().GetNamingContext(node.Position));

        this.VisitElement(node.Body);
    }

    private ItemUse TransformToItemUse(Expression expression)
    {
        // Only var-like enumerees are wrapped; any other expression, such as a function call,
        // gives null and the value variable remembers nothing.
        VarLikeConstructUse item = expression as VarLikeConstructUse;
        if (item == null)
        {
            if (expression == null)
                return null;
            else
                return null;
        }
        else
            return new ItemUse(expression.Position, item, null, false);
    }

    public override void VisitGlobalStmt(GlobalStmt node)
    {
        SymbolTableEntry node_cont = CompletionVisitor.FindAncestorOrSelf<SymbolTableEntry>(this.CurrentSymbol);
        GlobalCodeSymbol node_gscope = this.CurrentSymbol.GetGlobalCodeSymbol();
        
        // Each directly named variable gets a new symbol in the nearest SymbolTableEntry,
        // remembering its own use against the file's global code with no naming context; other
        // kinds of variable use are passed over, and the base visit is not called.
        foreach (SimpleVarUse var in node.VarList)
        {
            DirectVarUse node_var = var as DirectVarUse;
            if (node_var != null)
            {
                VariableSymbol v = new VariableSymbol(node_var.VarName.Value, node_var.Position, (BaseSymbol)node_cont);
                v.RememberExpression(node_var, node_gscope, null);
                node_cont.AddVariable(v);
            }
        }
    }

    public override void VisitCatchItem(CatchItem node)
    {
        if (node.Variable != null)
        {
            SymbolTableEntry node_cont = CompletionVisitor.FindAncestorOrSelf<SymbolTableEntry>(this.CurrentSymbol);
            // The catch variable remembers a synthetic new expression of the caught class with no
            // arguments, so its type is that class; the base visit follows.
            var v = EvalExternalSuperType(node.Variable, null, node_cont);
            if (v != null)
            {
                Expression newEx = new NewEx(node.Position,
                    new DirectTypeRef(node.Position, node.ClassName.QualifiedName, new List<TypeRef>()),
                    new List<ActualParam>());
                v.RememberExpression(newEx, this.CurrentSymbol, null);
            }
        }

        base.VisitCatchItem(node);
    }

    public override void VisitYieldEx(YieldEx node)
    {
        BaseFunctionSymbol current_function = this.CurrentSymbol as BaseFunctionSymbol;
        // Any yield sets the enclosing function's return variable to a ClassInstance with a
        // StringTable class name; outside a function nothing happens, and the yielded expression
        // is not visited.
        if (current_function != null)
            current_function.SetReturnVariable(new PHP.Core.AST.Analysis.ClassInstance(current_function, StringTable.GetString(1632540268), null, null));
    }

    public override void VisitIncludingEx(IncludingEx node)
    {
        // The include target is recorded on the file symbol together with the current symbol
        // before the base visit.
        this.CurrentSymbol.GetGlobalCodeSymbol().AddExpression(node.Target, this.CurrentSymbol);
        base.VisitIncludingEx(node);
    }
}
