/*
 * AccessFlagUtils turns member kinds and visibility into integer indices: a base value from
 * ClassMemberInfo plus an offset taken from PHP visibility (private 4, protected 3, otherwise 0)
 * or from an XML "o" attribute (const 3, static 4). SymbolMethodList builds a list from a sequence
 * of symbols for the editor's Methods interface. It takes function symbols directly and, for class
 * symbols, their non-static constructor methods, dropping duplicates by type and signature key. It
 * then answers count, name, description and parameter queries by index into that list.
 */
using System;
using System.Collections.Generic;
using PHP.Core;
using PHP.Core.AST;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.Core.AST.Analysis;
using PHP.Core.Reflection;

#region Utils, Hacks, Helpers

#region Utils

static class AccessFlagUtils
{
	/// <summary>
	/// ClassMemberInfo values below this limit are treated as blocks of six, where the remainder
	/// modulo 6 is the access offset; values at or above it are not regrouped.
	/// </summary>
	private const int GlyphGroupLimit = 186;

	public static int AccessOrder(PhpMemberAttributes m)
	{
		// Only the visibility bits matter, so public members and members without a visibility flag
		// get offset 0.
		switch ((m & PhpMemberAttributes.VisibilityMask))
		{
			case PhpMemberAttributes.Private:
				return 4;
			case PhpMemberAttributes.Protected:
				return 3;
		}
		return 0;
	}

	public static ClassMemberInfo ReduceToCategory(ClassMemberInfo m)
	{
		// Example: 13 gives 13 % 6 = 1, its offset within its block of six; any value of 186 or
		// more gives 0.
		if ((int)m < GlyphGroupLimit)
			return (ClassMemberInfo)((int)m % 6);
		else return 0;
	}

	public static int WithAccessOrder(ClassMemberInfo m, PhpMemberAttributes s)
	{
		if ((int)m < GlyphGroupLimit)
			m = (ClassMemberInfo)((int)m - (int)m % 6 + AccessOrder(s));
		return (int)m;
	}

	/// <summary>
	/// Converts the member attribute of XML node to the access order.
	/// </summary>
	public static int AttributeOrder(System.Xml.XmlAttribute m)
	{
		// A missing attribute gives 0, the same result as an unrecognized value.
		if (m != null)
			switch (m.Value)
			{
				case "const":
					return 3;
				case "static":
					return 4;
			}
		return 0;
	}

	/// <summary>
	/// Gets type member modifiers for the specified member of the type.
	/// </summary>
	/// <returns>type member image index.</returns>
	public static int TypeOrder(TypeDecl m) { return (int)ClassMemberInfo.Class; }

	public static int TypeDescOrder(DTypeDesc m) { return (int)ClassMemberInfo.Class; }

	public static int FunctionOrder(FunctionDecl m) { return (int)ClassMemberInfo.Function; }

	public static int RoutineOrder(DRoutineDesc m) { return (int)ClassMemberInfo.Function + AccessOrder(m.MemberAttributes); }

	public static int MethodOrder(MethodDecl m) { return (int)ClassMemberInfo.Function + AccessOrder(m.Modifiers); }

	public static int ParameterOrder(FormalParam m) { return (int)ClassMemberInfo.Variable; }

	public static int VariableUseOrder(DirectVarUse m) { return (int)ClassMemberInfo.Variable; }

	public static int FieldOrder(FieldDeclList m) { return (int)ClassMemberInfo.Field + AccessOrder(m.Modifiers); }

	public static int ConstantOrder(ConstDeclList m) { return (int)ClassMemberInfo.Constant + AccessOrder(m.Modifiers); }

	public static int NodeOrder(System.Xml.XmlNode m) { return (int)ClassMemberInfo.Function + AccessFlagUtils.AttributeOrder(m.Attributes["o"]); }

	public static int FieldNodeOrder(System.Xml.XmlNode m) { return (int)ClassMemberInfo.Field + AccessFlagUtils.AttributeOrder(m.Attributes["o"]); }
}

#endregion Utils

#region Methods

sealed class SymbolMethodList : Microsoft.VisualStudio.Package.Methods
{
	/// <summary>
	/// Filled only by the constructor; every index passed to the getters below refers into this
	/// list.
	/// </summary>
	private List<BaseFunctionSymbol> list = new List<BaseFunctionSymbol>(16);

	public SymbolMethodList(IEnumerable<BaseSymbol> markers)
	{
		// Null input leaves the list empty, so GetCount returns 0.
		if (markers == null) return;

		// Deduplicates across markers, so the same signature reached twice, such as directly and
		// through its class, is listed once.
		HashSet<BaseSymbol> processedMethod = new HashSet<BaseSymbol>(SymbolComparer.Default);
		foreach (BaseSymbol s in markers)
		{
			if (s is BaseFunctionSymbol)
			{
				if (processedMethod.Add(s))
					list.Add((BaseFunctionSymbol)s);
			}
			else if (s is ClassSymbol)
			{
				var type = (ClassSymbol)s;

				foreach (var meth in type.GetMethods())
				{
					// A non-static method counts as a constructor when it has the special
					// construct name or the same name as its class.
					if (!meth.IsStatic() && (meth.GetName() == DObject.SpecialMethodNames.Construct.Value || meth.GetName() == type.GetName()))
					{
						if (processedMethod.Add(meth))
							list.Add(meth);
					}
				}
			}
		}
	}


	#region IVsMethods members

	public override string OpenBracket { get { return base.OpenBracket; } }
	public override string CloseBracket { get { return base.CloseBracket; } }
	public override int DefaultMethod { get { return base.DefaultMethod; } }
	public override string Delimiter { get { return base.Delimiter; } }



	public override int GetCount()
	{
		return list.Count;
	}

	public override string GetDescription(int index)
	{
		BaseSymbol m = list[index];
		return m.GetDisplayName();
	}

	public override string GetName(int index)
	{
		return list[index].GetName();
	}

	public override int GetParameterCount(int index)
	{
		return list[index].FunctionSignature.Parameters.Length;
	}

	public override void GetParameterInfo(int index, int parameterIndex, out string name, out string display, out string desc)
	{
		var method = list[index];
		var parameter = method.FunctionSignature.Parameters[parameterIndex];
		name = parameter.Name;
		desc = method.GetParamSummary(name);
		display = EditorHelpers.FormatParameter(parameter, method.GetParamTypeHint(name), true, true);
		// Parameters with an initial value are optional, so their display text is wrapped in
		// square brackets.
		if (parameter.InitValue != null) display = "[" + display + "]";
	}

	/// <summary>
	/// No type text is supplied for any method.
	/// </summary>
	public override string GetType(int m) { return null; }
	public override string TypePostfix { get { return null; } }
	public override string TypePrefix { get { return null; } }
	public override bool TypePrefixed { get { return true; } }

	#endregion IVsMethods members

	#region IEqualityComparer

	private sealed class SymbolComparer : IEqualityComparer<BaseSymbol>
	{
		public static readonly SymbolComparer Default = new SymbolComparer();

		public bool Equals(BaseSymbol x, BaseSymbol y)
		{
			// Null never equals anything, not even another null.
			if (x == null || y == null) return false;
			return x.GetType() == y.GetType() && String.Equals(x.GetSignatureKey(), y.GetSignatureKey(), StringComparison.Ordinal);
		}

		public int GetHashCode(BaseSymbol obj)
		{
			if (obj == null) return 0;
			var key = obj.GetSignatureKey();
			// Equal symbols share a signature key, so their hashes match; when the key is null,
			// the name's hash is used.
			return key != null ? key.GetHashCode() : (obj.GetName().GetHashCode());
		}
	}

	#endregion IEqualityComparer
}

#endregion Methods

#endregion Utils, Hacks, Helpers
