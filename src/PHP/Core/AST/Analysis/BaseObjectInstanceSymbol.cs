/*
 * Represents an object value whose members come from two sources: fields added as dynamic members,
 * and expressions remembered for later evaluation. LookupMembers returns the dynamic fields when
 * any exist. Otherwise it evaluates each remembered expression through CompletionVisitor and
 * merges the members of every ClassLookup result, caching the merge in the tracer. Array-element
 * lookups work the same way through a lazily created owner variable and array keys. Recursion is
 * limited by a reentrancy flag, shared visited sets and tracer TryEnter/Leave.
 */
namespace PHP.Core.AST.Analysis {
	using global::System;
	using global::System.Collections;
	using global::System.Collections.Generic;
	using global::System.ComponentModel;
	using global::System.Diagnostics.CodeAnalysis;
	using global::System.Linq;
	using global::System.Runtime.CompilerServices;
	using global::System.Text;
	using global::Microsoft.VisualStudio.TextManager.Interop;
	using global::PHP.Core;
	using global::PHP.Core.Parsers;
	[Serializable]
	internal partial class BaseObjectInstanceSymbol : BaseSymbol, ClassLookup {
		public BaseObjectInstanceSymbol(string name, bool caseSensitive, TextSpan span, int tokenKind, SymbolTypes symbolType, BaseSymbol parent)
			: base(name, caseSensitive, span, tokenKind, symbolType, parent) {
		}
		public virtual SymbolGroup LookupMembers(DebugTreeTracer tracer, HashSet<object> recursion) {
			Func<IEnumerable<BaseSymbol>> getter = null;
			// Returns an empty group when this instance is already being expanded or is already in
			// the recursion set. The set entry is not removed afterwards, so within one lookup
			// tree each instance is expanded only once.
			if (!this.inObjectMembers && recursion.Add(this)) {
				this.inObjectMembers = true;
				try {
					// Once any dynamic field exists, remembered expressions are no longer
					// consulted for member lookup.
					if (_dynamicMembers != null) {
						return new SymbolGroup(this._dynamicMembers, SymbolGroup.GroupKind.List, 16);
					} else {
						// The key combines the name with the hash code as eight hex digits, so the
						// tracer cache tells instances apart.
						string key = "<BaseObjectInstanceSymbol:" + GetName() + GetHashCode().ToString("x8");
						return new SymbolGroup(tracer.GetOrCompute(key, getter ?? (getter = () => EnumerateMembers(tracer, recursion, true))), SymbolGroup.GroupKind.CachedMembers, 16);
					}
				} finally {
					this.inObjectMembers = false;
				}
			} else {
				return SymbolGroup.CreateEmpty();
			}
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		private IEnumerable<BaseSymbol> EnumerateMembers(DebugTreeTracer tracer, HashSet<object> recursion, bool deduce) {
			SymbolSet list = SymbolSet.Empty;
			#region Dynamic members
			if (deduce) {
				// Leave is called only when TryEnter succeeded, which keeps the tracer's entries
				// and exits paired.
				if (_rememberedExpressions != null && tracer.TryEnter()) {
					var ee = _rememberedExpressions;
					while (ee != null) {
						// Expressions are visited newest first, because RememberExpression
						// prepends to the list.
						var symbols = CompletionVisitor.FindSymbols(tracer, ee.expression, ee.expressionScope, false, ee.naming);
						if (!ReferenceEquals(symbols, EmptySymbols)) {
							foreach (var s in symbols) {
								if (s is ClassLookup) {
									var elements = ((ClassLookup)s).LookupMembers(tracer, recursion);
									list = list.Append(elements);
								}
							}
						}
						ee = ee.next;
					}
					tracer.Leave();
				}
			}
			#endregion
			return list;
		}
		public BaseSymbol AddDynamicField(string name, Position position) {
			FieldSymbol field = new FieldSymbol(name, position, false, this);
			GetDynamicMembers().Add(field);
			return field;
		}
		private List<BaseSymbol> GetDynamicMembers() {
			return _dynamicMembers ?? (_dynamicMembers = new List<BaseSymbol>());
		}
		public virtual void RememberExpression(Expression expression, BaseSymbol expressionScope, NamingContext naming) {
			// Null expressions are ignored. Each call pushes a new head onto the linked list.
			if (expression != null)
				_rememberedExpressions = new ExpressionPrint { next = _rememberedExpressions, expression = expression, expressionScope = expressionScope, naming = naming };
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected ClassLookup arrayAccessObject;
		public virtual ClassLookup GetOwner() {
			// Creates one unnamed VariableSymbol owned by this instance and returns that same
			// object on every later call.
			return arrayAccessObject ?? (arrayAccessObject = new VariableSymbol(string.Empty, Position.Invalid, this));
		}
		/// <summary>
		/// Recursive. It is true for an owner with array keys, for an object whose exact type is
		/// ClassInstance (subclasses do not count), or for a nested instance that has remembered
		/// expressions, dynamic fields or dynamic data of its own.
		/// </summary>
		private static bool HasDynamicData(ClassLookup arrayAccessObject) {
			if (arrayAccessObject == null) return false;
			if (arrayAccessObject.HasArrayKeys()) return true;
			if (arrayAccessObject.GetType() == typeof(ClassInstance)) return true;
			var nestedInstance = arrayAccessObject as BaseObjectInstanceSymbol;
			if (nestedInstance != null) {
				if (nestedInstance.HasRememberedExpressions() || nestedInstance._dynamicMembers != null || HasDynamicData(nestedInstance.arrayAccessObject)) return true;
			}
			return false;
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		private ISet<string> arrayKeys;
		public ISet<string> EnsureArrayKeys() {
			return this.arrayKeys ?? (this.arrayKeys = new HashSet<string>());
		}
		public bool HasArrayKeys() {
			return this.arrayKeys != null && this.arrayKeys.Count > 0;
		}
		public virtual SymbolGroup LookupArrayMembers(DebugTreeTracer tracer, ISet<BaseSymbol> classSeenBefore) {
			if (!HasDynamicData(arrayAccessObject) && _rememberedExpressions == null) return SymbolGroup.CreateEmpty();
			if (classSeenBefore == null) classSeenBefore = new HashSet<BaseSymbol>();
			// The shared visited set stops cycles among instances that index into each other.
			if (!classSeenBefore.Add(this)) return SymbolGroup.CreateEmpty();
			// This uses the key format of LookupMembers with "[]" added, so member and array
			// lookups on one instance keep apart in the tracer cache.
			string key = "<BaseObjectInstanceSymbol:" + GetName() + GetHashCode().ToString("x8") + "[]";
			return new SymbolGroup(tracer.GetOrCompute(key, () => EnumerateArrayMembers(tracer, classSeenBefore)), SymbolGroup.GroupKind.CachedArrayAccess, 16);
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		private IEnumerable<BaseSymbol> EnumerateArrayMembers(DebugTreeTracer tracer, ISet<BaseSymbol> classSeenBefore) {
			SymbolSet list = SymbolSet.Empty;
			#region ArrayAccess
			if (HasDynamicData(arrayAccessObject)) {
				// The owner object itself is returned as the element symbol.
				list = list.Append(new SymbolGroup(new BaseSymbol[] { (BaseSymbol)arrayAccessObject }, SymbolGroup.GroupKind.List, 16));
			}
			if (HasRememberedExpressions() && tracer.TryEnter()) {
				var ee = _rememberedExpressions;
				while (ee != null) {
					var symbols = CompletionVisitor.FindSymbols(tracer, ee.expression, ee.expressionScope, false, ee.naming);
					if (!ReferenceEquals(symbols, EmptySymbols)) {
						foreach (var s in symbols) {
							var classLookup = s as ClassLookup;
							if (classLookup != null) {
								var indexedObject = classLookup.LookupArrayMembers(tracer, classSeenBefore);
								list = list.Append(indexedObject);
							}
						}
					}
					ee = ee.next;
				}
				tracer.Leave();
			}
			#endregion
			return list;
		}
		#region Remember
		[Serializable]
		internal sealed class ExpressionPrint {
			public ExpressionPrint next;
			public Expression expression;
			public global::PHP.Core.AST.Analysis.BaseSymbol expressionScope;
			public global::PHP.Core.NamingContext naming;
		}
		private ExpressionPrint _rememberedExpressions;
		internal IEnumerable<ExpressionPrint> GetRememberedExpressions() {
			var ee = _rememberedExpressions;
			while (ee != null) {
				yield return ee;
				ee = ee.next;
			}
		}
		internal bool HasRememberedExpressions() {
			return object.ReferenceEquals(_rememberedExpressions, null) == false;
		}
		#endregion
		private bool inObjectMembers = false;
		private List<BaseSymbol> _dynamicMembers;
	}
}
