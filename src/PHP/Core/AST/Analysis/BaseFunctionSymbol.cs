/*
 * Models a PHP function or method for editor analysis. It holds a parsed signature, the doc
 * comment's summary and its @param and @return data, the local variables found in the body, and a
 * return value that is resolved lazily. Member, array and dynamic-field lookups on the function
 * are forwarded to that return value. EnsureReturnVariable builds the return value from the
 * @return type hint on first use, unless SignatureFromDescriptor or SetReturnVariable has set it
 * earlier. Signatures come from AST signatures, from runtime descriptors read through reflection,
 * or from XML nodes, and BuildSignatureText turns a signature into the text used for signature
 * keys and help tips.
 */
namespace PHP.Core.AST.Analysis {
	using global::System;
	using global::System.Collections;
	using global::System.Collections.Generic;
	using global::System.ComponentModel;
	using global::System.Diagnostics;
	using global::System.IO;
	using global::System.Linq;
	using global::System.Reflection;
	using global::System.Runtime.CompilerServices;
	using global::System.Runtime.InteropServices;
	using global::System.Text;
	using global::System.Threading.Tasks;
	using global::System.Xml;
	using global::Microsoft.VisualStudio.TextManager.Interop;
	using global::PHP.Core;
	using global::PHP.Core.Emit;
	using global::PHP.Core.Parsers;
	using global::PHP.Core.Reflection;
	[Serializable]
	internal class BaseFunctionSymbol :
		BaseSymbol,
		IClassMetadata,
		IClassLookup,
		ClassLookup,
		IClassReference,
		SymbolTableEntry {
		/// <summary>
		/// Stays null until EnsureReturnVariable resolves it or SignatureFromDescriptor or
		/// SetReturnVariable assigns it. SignatureFromDescriptor gives most descriptor-built
		/// routines DummyVariableSymbol.Singleton, so no type hint is resolved for them.
		/// </summary>
		private ClassLookup _returnVariable;
		/// <summary>
		/// Created on demand: GetVariables allocates an empty list and AddVariable allocates one
		/// with capacity 1. HasVariables treats a null list and an empty list the same.
		/// </summary>
		private List<BaseSymbol> _variables;
		/// <summary>
		/// Cache for the __FUNCTION__ constant, filled on the first GetFunctionConstant call.
		/// </summary>
		private ConstantSymbol __function__const;
		private _TextSpan _bodyspan;
		internal string doc_summary;
		protected string doc_return_typehint;
		internal Dictionary<string, Tuple<string, string>> doc_param_type_and_summary;
		public BaseFunctionSymbol.Signature FunctionSignature;
		private bool _isGenerated;
		private bool _isAliasReturn;
		public BaseFunctionSymbol(
			string name, TextSpan definitionSpan, TextSpan bodySpan, BaseFunctionSymbol.Signature def, int scopeId,
			BaseSymbol parentSymbol, DocCommentSource documentation) : base(
			name, false, definitionSpan, scopeId, BaseSymbol.SymbolTypes.FunctionOrMethod,
			parentSymbol) {
			this.SetBodySpan(bodySpan);
			this.FunctionSignature = def;
			if (documentation != null) {
				// A default Signature has null Parameters, so in that case the capacity falls back
				// to 0.
				doc_param_type_and_summary = new Dictionary<string, Tuple<string, string>>(def.Parameters != null ? def.Parameters.Length : 0);
				// The return callback keeps only the type hint and drops its summary. A repeated
				// @param name overwrites the earlier entry.
				documentation.ReadDocumentation(
					(summary) => { doc_summary = summary; },
					(typehint, summary) => { doc_return_typehint = typehint; },
					(paramName, typehint, summary) => { doc_param_type_and_summary[paramName] = new Tuple<string, string>(typehint, summary); }
				);
				// When no @param entry is mapped, the dictionary is set back to null.
				// AppendDocLines and FindParameterDoc use null to mean there is no parameter
				// documentation.
				if (doc_param_type_and_summary.Count == 0) doc_param_type_and_summary = null;
			}
		}
		/// <summary>
		/// Members of a function symbol are those of its return value, resolved through
		/// EnsureReturnVariable.
		/// </summary>
		public SymbolGroup LookupMembers(DebugTreeTracer tracer, HashSet<object> recursion) {
			Touch();
			return EnsureReturnVariable().LookupMembers(tracer, recursion);
		}
		public BaseSymbol AddDynamicField(string name, global::PHP.Core.Parsers.Position position) {
			Touch();
			return EnsureReturnVariable().AddDynamicField(name, position);
		}
		public void RememberExpression(Expression expression, BaseSymbol expressionScope, global::PHP.Core.NamingContext naming) {
			EnsureReturnVariable().RememberExpression(expression, expressionScope, naming);
		}
		public ClassLookup GetOwner() {
			return EnsureReturnVariable().GetOwner();
		}
		public ISet<string> EnsureArrayKeys() {
			return EnsureReturnVariable().EnsureArrayKeys();
		}
		public bool HasArrayKeys() {
			return EnsureReturnVariable().HasArrayKeys();
		}
		public SymbolGroup LookupArrayMembers(DebugTreeTracer tracer, ISet<BaseSymbol> classSeenBefore) {
			return EnsureReturnVariable().LookupArrayMembers(tracer, classSeenBefore);
		}
		/// <summary>
		/// The first call resolves doc_return_typehint through ResolveVariable and caches the
		/// result. A value assigned earlier by SetReturnVariable or SignatureFromDescriptor is
		/// kept. If the resolution gives null, the next call tries again.
		/// </summary>
		internal ClassLookup EnsureReturnVariable() {
			if (_returnVariable == null) {
				_returnVariable = this.ResolveVariable(doc_return_typehint, true);
			}
			return _returnVariable;
		}
		internal void SetReturnVariable(ClassLookup var) {
			this._returnVariable = var;
		}
		public List<BaseSymbol> GetVariables() {
			Touch();
			if (_variables == null) _variables = new List<BaseSymbol>();
			return _variables;
		}
		public bool HasVariables() {
			return _variables != null && _variables.Count > 0;
		}
		public void AddVariable(BaseSymbol symbol) {
			if (_variables == null) {
				_variables = new List<BaseSymbol>(1);
			}
			_variables.Add(symbol);
		}
		public ConstantSymbol GetFunctionConstant() {
			// Built once: a constant named __FUNCTION__ whose value is GetName(), with this symbol
			// as its parent.
			return this.__function__const ?? (this.__function__const = this.CreateFunctionConstant());
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		private ConstantSymbol CreateFunctionConstant() {
			string qualname = this.GetName();
			return new ConstantSymbol("__FUNCTION__", null, qualname, this);
		}
		/// <summary>
		/// The result lists local variables first (only when variable kinds are requested and some
		/// exist), then __FUNCTION__ (when constant kinds are requested), then global-code symbols.
		/// </summary>
		public virtual IEnumerable<BaseSymbol> FindSymbols(DebugTreeTracer tracer, SymbolTypes types) {
			Touch();
			IEnumerable<BaseSymbol> symbols = null;
			if (HasVariables() && SymbolFlags.HasVariable(types)) {
				symbols = EnumerableExtensions.ConcatList(symbols, GetVariables());
			}
			if (SymbolFlags.HasConstant(types)) {
				symbols = EnumerableExtensions.Concat(symbols, new BaseSymbol[] { GetFunctionConstant() });
			}
			// Global symbols are always added, but only of the kinds in the mask. The filter
			// IsGlobalKindOrTopLevel keeps those kinds and any symbol that has no parent.
			symbols = EnumerableExtensions.Concat(symbols, GetGlobalCodeSymbol()
				.LookupMembers(tracer, types & (SymbolTypes.FunctionOrMethod | SymbolTypes.Type | SymbolTypes.Keyword | SymbolTypes.Constant | SymbolTypes.Namespace))
				.Where(IsGlobalKindOrTopLevel));
			return symbols ?? EmptySymbols;
		}
		public TextSpan BodySpan {
			get {
				return _bodyspan.ToTextSpan();
			}
		}
		public void SetBodySpan(TextSpan bodyspan) {
			_bodyspan = new _TextSpan(bodyspan);
		}
		private Tuple<string, string> FindParameterDoc(string name) {
			Tuple<string, string> d;
			// A missing dictionary and a missing name both give null, so the two getters below
			// return null for any undocumented parameter.
			if (doc_param_type_and_summary != null && doc_param_type_and_summary.TryGetValue(name, out d)) {
				return d;
			}
			return null;
		}
		public string GetParamTypeHint(string name) {
			Tuple<string, string> d = FindParameterDoc(name);
			if (d == null) return null;
			return d.Item1;
		}
		public string GetParamSummary(string name) {
			Tuple<string, string> d = FindParameterDoc(name);
			if (d == null) return null;
			return d.Item2;
		}
		public bool IsGenerated() {
			return this._isGenerated;
		}
		protected void SetGenerated(bool flag) {
			this._isGenerated = flag;
		}
		public override bool DocMemberIsNotFmt() {
			return true;
		}
		/// <summary>
		/// Returns the doc summary rather than the name, and it may be null.
		/// </summary>
		public override string GetDisplayName() {
			return doc_summary;
		}
		public override string GetSignatureKey() {
			// The key uses no & prefix and no optional-parameter brackets. It shows defaults and
			// declared type hints but never doc type hints, so it depends only on the signature.
			return BuildSignatureText(false, false, true, true, false);
		}
		public override string GetFormattedHelp() {
			// The summary is appended after a blank line only when it is non-empty; otherwise the
			// concatenated null adds nothing.
			string description = string.IsNullOrEmpty(this.GetDisplayName()) ? null : "\n\n" + this.GetDisplayName();
			return BuildSignatureText(true, true, true, true, true) + description;
		}
		protected void AppendDocLines(List<string> sb, int scopeId) {
			if (!string.IsNullOrEmpty(doc_summary) || doc_param_type_and_summary != null) {
				string i = GetIndent(scopeId);
				sb.Add(i + "/**");
				i = i + " ";
				if (!string.IsNullOrEmpty(doc_summary)) {
					StringReader doc = new StringReader(doc_summary);
					string line;
					while ((line = doc.ReadLine()) != null) {
						sb.Add(i + string.Format("* {0}", line.Trim()));
					}
				}
				if (doc_param_type_and_summary != null) {
					sb.Add(i);
					foreach (var kv in doc_param_type_and_summary) {
						// A null summary becomes empty. ReadLine on an empty reader returns null,
						// so the @param line then ends right after the name.
						string param = (kv.Value.Item2 ?? string.Empty).Trim();
						StringReader doc = new StringReader(param);
						string name = i + string.Format("* @param {0} ${1} ", kv.Value.Item1, kv.Key);
						// Continuation lines are padded to the full width of the "* @param type
						// $name " prefix. For a summary "a\nb", the "b" therefore starts directly
						// under the "a".
						string tabs = i + new string(' ', name.Length - i.Length);
						sb.Add(name + doc.ReadLine());
						string line;
						while ((line = doc.ReadLine()) != null) {
							sb.Add(tabs + line);
						}
					}
				}
				if (!string.IsNullOrEmpty(doc_return_typehint)) {
					sb.Add(i);
					sb.Add(i + string.Format("* @return {0}", doc_return_typehint));
				}
				sb.Add(i + "*/");
			}
		}
		public string BuildSignatureText(bool ampersand, bool isInvoked, bool defaults, bool typehints, bool documentation) {
			string ret = string.Empty;
			if (ampersand) {
				if (FunctionSignature.AliasReturn) {
					ret += "&";
				}
				ret += string.Empty;
			}
			ret += this.GetName() + "(";
			if (FunctionSignature.Parameters.Length > 0) {
				bool first = true;
				// req ends as the index of the first parameter in the trailing run that has
				// default values. For (a, b=1, c=2) the loop sets req to 2, then to 1, and stops
				// at a, so req is 1.
				int req = FunctionSignature.Parameters.Length;
				for (int i = FunctionSignature.Parameters.Length - 1; i >= 0; i--) {
					if (FunctionSignature.Parameters[i].InitValue == null) {
						break;
					}
					req = i;
				}
				for (int i = 0; i < FunctionSignature.Parameters.Length; i++) {
					BaseFunctionSymbol.Signature.Parameter param = FunctionSignature.Parameters[i];
					// Outside the invoked form, a parameter named exactly "params" is bracketed on
					// its own.
					bool isvar = param.Name == "params";
					if (isvar && !isInvoked) {
						ret += "[";
					}
					// Each optional parameter opens a bracket before its comma. For (a, b=1, c=2)
					// this gives name(a[,b[,c]]), with each parameter formatted by
					// FormatParameter.
					if (isInvoked && i >= req) {
						ret += "[";
					}
					if (first) first = false; else {
						ret += ',';
					}
					ret += EditorHelpers.FormatParameter(param, documentation ? GetParamTypeHint(param.Name) : null, defaults || documentation, typehints);
					if (isvar && !isInvoked) {
						ret += "]";
					}
				}
				if (isInvoked) {
					// Closes one bracket per optional parameter: Length minus req, which is 2 in
					// the example above.
					for (int i = FunctionSignature.Parameters.Length; i > req; i--) {
						ret += "]";
					}
				}
			}
			ret += ')';
			return ret;
		}
		public bool IsAliasReturn() {
			return this._isAliasReturn;
		}
		protected void SetAliasReturn(bool flag) {
			this._isAliasReturn = flag;
		}
		/// <summary>
		/// An immutable parameter list. Both constructors fill Parameters with a non-null array,
		/// but default(Signature) has null Parameters.
		/// </summary>
		[Serializable]
		internal struct Signature {
			public readonly bool AliasReturn;
			public readonly Parameter[] Parameters;
			public Signature(bool aliasReturn, IList<Parameter> ps) {
				if (ps != null && ps.Count > 0) {
					this.Parameters = ps.ToArray();
				} else {
					// Shares the static empty array, so an empty signature allocates nothing.
					this.Parameters = Parameter.EmptyParameters;
				}
				this.AliasReturn = aliasReturn;
			}
			public Signature(global::PHP.Core.AST.Signature signature) {
				this.AliasReturn = signature.AliasReturn;
				List<global::PHP.Core.AST.FormalParam> list = signature.FormalParams;
				if (list != null && list.Count > 0) {
					Parameter[] ps = this.Parameters = new Parameter[list.Count];
					for (int i = 0; i < ps.Length; i++) {
						global::PHP.Core.AST.FormalParam param = list[i];
						// InitValue holds the default's literal text. BuildSignatureText treats a
						// null InitValue as a required parameter.
						ps[i] = new Parameter(param.Name.Value,
							EditorHelpers.ToStringTypeName(param.TypeHint),
							EditorHelpers.GetLiteralText(param.InitValue),
							param.PassedByRef, param.IsOut);
					}
				} else {
					this.Parameters = Parameter.EmptyParameters;
				}
			}
			[Serializable]
			internal struct Parameter {
				/// <summary>
				/// The by-ref and out flags are packed into one byte of flags.
				/// </summary>
				private readonly ParameterAttributes attributes;
				public readonly string Name;
				public readonly string InitValue;
				public readonly string TypeHint;
				public Parameter(string name, string typehint, string initValue,
					bool passedByRef, bool isOut) {
					this.Name = name;
					this.TypeHint = typehint;
					this.InitValue = initValue;
					this.attributes = (passedByRef ? ParameterAttributes.IsByRef : 0) | (isOut ? ParameterAttributes.IsOut : 0);
				}
				public Parameter(global::PHP.Core.AST.FormalParam param) {
					this.Name = param.Name.Value;
					this.TypeHint = EditorHelpers.ToStringTypeName(param.TypeHint);
					this.InitValue = EditorHelpers.GetLiteralText(param.InitValue);
					this.attributes = (param.PassedByRef ? ParameterAttributes.IsByRef : 0) | (param.IsOut ? ParameterAttributes.IsOut : 0);
				}
				internal static readonly Parameter[] EmptyParameters = new Parameter[0];
				public bool IsPassedByRef() {
					return (this.attributes & ParameterAttributes.IsByRef) != 0;
				}
				public bool IsOutParameter() {
					return (this.attributes & ParameterAttributes.IsOut) != 0;
				}
				[Flags]
				private enum ParameterAttributes : byte {
					Default = 0,
					IsOut = 1,
					IsByRef = 2,
				}
			}
		}
		/// <summary>
		/// Builds a signature by reflecting over the descriptor's member and, as a side effect,
		/// sets _returnVariable for most member kinds. A null member gives an empty, non-alias
		/// signature. A library function with no overloads gives default(Signature), whose
		/// Parameters are null.
		/// </summary>
		protected BaseFunctionSymbol.Signature SignatureFromDescriptor(DRoutineDesc desc, Dictionary<string, ClassSymbol> cache) {
			List<BaseFunctionSymbol.Signature.Parameter> signature = new List<BaseFunctionSymbol.Signature.Parameter>();
			bool aliasReturn = false;
			if (desc.Member != null) {
				if (desc.Member is PhpLibraryFunction) {
					PhpLibraryFunction function = desc.PhpLibraryFunction;
					// minNumArgs takes the smallest ParamCount of any overload, and maxOverload is
					// the overload with the largest one.
					int minNumArgs = Int32.MaxValue, maxNumArgs = -1;
					PhpLibraryFunction.Overload maxOverload = null;
					foreach (PhpLibraryFunction.Overload overload in function.Overloads) {
						if (overload.ParamCount < minNumArgs) minNumArgs = overload.ParamCount;
						if (overload.ParamCount > maxNumArgs) {
							maxNumArgs = overload.ParamCount;
							maxOverload = overload;
						}
					}
					if (maxOverload == null) return default(BaseFunctionSymbol.Signature);
					ParameterInfo[] ps = maxOverload.RealParameters;
					// Takes only the last ParamCount entries of RealParameters. Example: 4 real
					// parameters, ParamCount 3 and minNumArgs 2 visit i = 1 to 3, and minNumArgs
					// goes to 1, 0 and -1. Only the last parameter gets the empty-string InitValue
					// that marks it optional.
					for (int i = ps.Length - maxOverload.ParamCount; i < ps.Length; i++) {
						minNumArgs--;
						signature.Add(new BaseFunctionSymbol.Signature.Parameter(ps[i].Name ?? "arg" + (i), EditorHelpers.ToStringTypeName(ps[i].ParameterType), minNumArgs < 0 ? string.Empty : null,
							ps[i].ParameterType == typeof(global::PHP.Core.PhpReference) || ps[i].ParameterType.IsByRef, false));
					}
					aliasReturn = maxOverload.AliasReturn;
					this._returnVariable = DummyVariableSymbol.Singleton;
				} else if (desc.Member is PhpRoutine) {
					PhpRoutine function = desc.PhpRoutine;
					PhpRoutineSignature ps = function.Signature;
					aliasReturn = ps.AliasReturn;
					if (function.ArgFullInfo != null) {
						ParameterInfo[] refpars = function.ArgFullInfo.GetParameters();
						// Reflected parameter 0 is skipped, and position i-1 is compared with
						// MandatoryParamCount. With a mandatory count of 1, i=1 is required and
						// i=2 is optional.
						for (int i = 1; i < refpars.Length; i++) {
							ParameterInfo p = refpars[i];
							signature.Add(new BaseFunctionSymbol.Signature.Parameter(p.Name ?? "arg" + (i), EditorHelpers.ToStringTypeName(p.ParameterType),
								i - 1 >= function.Signature.MandatoryParamCount ? string.Empty : null,
								p.ParameterType.IsByRef, false));
						}
					}
					this._returnVariable = DummyVariableSymbol.Singleton;
				} else if (desc.Member is PhpMethod) {
					PhpMethod method = desc.PhpMethod;
					Type optionalAttribute = typeof(OptionalAttribute);
					foreach (ParameterInfo p in method.ArgFullInfo.GetParameters()) {
						// Parameters of the ScriptContext type are left out of the visible
						// signature.
						if (p.ParameterType == global::PHP.Core.Emit.Types.ScriptContext[0]) continue;
						signature.Add(new BaseFunctionSymbol.Signature.Parameter(p.Name ?? "arg", null, p.GetCustomAttributes(optionalAttribute, false).Length > 0 ? string.Empty : null,
							false, false));
					}
					this._returnVariable = DummyVariableSymbol.Singleton;
				} else if (desc.Member is ClrMethod) {
					ClrMethod method = desc.ClrMethod;
					int minNumArgs = Int32.MaxValue, maxNumArgs = -1;
					ClrMethod.Overload maxOverload = null;
					foreach (ClrMethod.Overload overload in method.Overloads) {
						if (overload.MandatoryParamCount < minNumArgs) minNumArgs = overload.MandatoryParamCount;
						if (overload.ParamCount > maxNumArgs) {
							maxNumArgs = overload.ParamCount;
							maxOverload = overload;
						}
					}
					if (maxOverload != null) {
						Type optionalAttribute = typeof(OptionalAttribute);
						ParameterInfo[] ps = maxOverload.Parameters;
						for (int i = 0; i < ps.Length; i++) {
							ParameterInfo p = ps[i];
							// A parameter is marked optional when its index is at or above the smallest
							// mandatory count of any overload, or when it carries [Optional].
							signature.Add(new BaseFunctionSymbol.Signature.Parameter(p.Name ?? "arg", EditorHelpers.ToStringTypeName(p.ParameterType), i >= minNumArgs || p.GetCustomAttributes(optionalAttribute, false).Length > 0 ? string.Empty : null,
								p.ParameterType.IsByRef, false));
						}
						if (maxOverload.Method is MethodInfo) {
							MethodInfo minfo = (MethodInfo)maxOverload.Method;
							Type ret = minfo.ReturnType;
							// An array return clears _returnVariable, so EnsureReturnVariable
							// later falls back to the doc type hint. Other non-void types are
							// looked up as class symbols through the cache. If no class symbol is
							// found, _returnVariable is left unchanged.
							if (ret != null && ret != typeof(void)) {
								if (ret.IsArray) {
									this._returnVariable = null;
								} else {
									ClassSymbol type = LibraryLoader.GetClassSymbol(ret, GetGlobalCodeSymbol() as LibraryDataRoot, cache);
									if (type != null) {
										this._returnVariable = new ClassInstance(type, null, null);
									}
								}
							}
						}
					}
				}
			}
			return new BaseFunctionSymbol.Signature(aliasReturn, signature);
		}
		/// <summary>
		/// Reads each "param" child element, which must carry a "name" attribute. Other elements
		/// are ignored. The result is never an alias return, and its parameters have no defaults,
		/// so all of them display as required.
		/// </summary>
		protected static BaseFunctionSymbol.Signature SignatureFromXml(XmlNode node) {
			List<BaseFunctionSymbol.Signature.Parameter> signature = new List<BaseFunctionSymbol.Signature.Parameter>();
			bool aliasReturn = false;
			foreach (XmlNode childnode in node.ChildNodes) {
				if (childnode.NodeType == XmlNodeType.Element) {
					string initvalue = null;
					XmlAttribute optattribute = childnode.Attributes["options"];
					bool isvarargs = optattribute != null && optattribute.Value == "var";
					switch (childnode.Name) {
						case "param":
							XmlAttribute typeattribute = childnode.Attributes["type"];
							// The type attribute gives the typehint, and the initValue stays null.
							// The "var" option is passed as the passedByRef flag.
							signature.Add(new BaseFunctionSymbol.Signature.Parameter(childnode.Attributes["name"].Value, typeattribute != null ? typeattribute.Value : null, initvalue, isvarargs, false));
							break;
						case "varargs":
							break;
					}
				}
			}

			return new BaseFunctionSymbol.Signature(aliasReturn, signature);
		}
		/// <summary>
		/// Keeps symbols of the global kinds, plus any symbol with no parent, whatever its kind.
		/// </summary>
		private static bool IsGlobalKindOrTopLevel(BaseSymbol symbol) {
			return (symbol.GetSymbolTypes() & (BaseSymbol.SymbolTypes.FunctionOrMethod | BaseSymbol.SymbolTypes.Type | BaseSymbol.SymbolTypes.Keyword | BaseSymbol.SymbolTypes.Constant | BaseSymbol.SymbolTypes.Namespace)) != 0 || symbol.GetParent() == null;
		}
	}
}
