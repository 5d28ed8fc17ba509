// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): AST of declarations.
using System;
using System.Collections.Generic;
using PHP.Core.Parsers;

namespace PHP.Core.AST
{
    /// <summary>The AST of a whole source file.</summary>
    public partial class GlobalCode : AstNode
    {
        public GlobalCode(List<Statement> statements)
        {
            Statements = statements;
        }

        public List<Statement> Statements { get; }
    }

    /// <summary>
    /// A namespace declaration: "namespace A\B;" (simple syntax, the statements up to the next namespace
    /// belong to it) or "namespace A\B { ... }". The qualified name has an empty name and the segments as namespaces.
    /// </summary>
    public sealed class NamespaceDecl : Statement, IHasPhpDoc
    {
        public NamespaceDecl(Position position, QualifiedName qualifiedName, bool isSimpleSyntax, PHPDocBlock phpDoc)
            : base(position)
        {
            QualifiedName = qualifiedName;
            IsSimpleSyntax = isSimpleSyntax;
            PHPDoc = phpDoc;
        }

        public QualifiedName QualifiedName { get; }
        public bool IsSimpleSyntax { get; }
        public PHPDocBlock PHPDoc { get; }

        /// <summary>The use statements of the namespace: alias to aliased name.</summary>
        public Dictionary<string, QualifiedName> Aliases { get; } = new Dictionary<string, QualifiedName>(StringComparer.OrdinalIgnoreCase);

        public List<Statement> Statements { get; } = new List<Statement>();

        /// <summary>Moves the declaration, e.g. after an edit of the text before it, or when its statements are complete.</summary>
        public void UpdatePosition(Position position)
        {
            Position = position;
        }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitNamespaceDecl(this); }

        internal static QualifiedName Qualify(NamespaceDecl ns, Name name)
        {
            return new QualifiedName(name, ns != null ? ns.QualifiedName.Namespaces : Name.EmptyNames, true);
        }
    }

    /// <summary>
    /// Positions shared by type, method and function declarations: Position is the heading (from the keyword),
    /// EntireDeclarationPosition spans modifiers, heading and body, HeadingEndPosition is the end of the heading
    /// and DeclarationBodyPosition the start of the body (its opening brace).
    /// </summary>
    public abstract class DeclarationStmt : Statement
    {
        protected DeclarationStmt(Position position, Position entireDeclarationPosition, ShortPosition headingEndPosition, ShortPosition declarationBodyPosition)
            : base(position)
        {
            EntireDeclarationPosition = entireDeclarationPosition;
            HeadingEndPosition = headingEndPosition;
            DeclarationBodyPosition = declarationBodyPosition;
        }

        public Position EntireDeclarationPosition { get; }
        public ShortPosition HeadingEndPosition { get; }
        public ShortPosition DeclarationBodyPosition { get; }
    }

    /// <summary>A class, interface or trait; AttributeFlags tells which, and its modifiers.</summary>
    public partial class TypeDecl : DeclarationStmt, IHasPhpDoc, IDeclaree
    {
        public TypeDecl(Position position, Position entireDeclarationPosition, ShortPosition headingEndPosition, ShortPosition declarationBodyPosition,
            bool isConditional, PhpMemberAttributes attributeFlags, Name name, NamespaceDecl ns, GenericQualifiedName? baseClassName,
            List<GenericQualifiedName> implementsList, List<TypeMemberDecl> members, PHPDocBlock phpDoc)
            : base(position, entireDeclarationPosition, headingEndPosition, declarationBodyPosition)
        {
            Declaration = new Declaration(isConditional);
            AttributeFlags = attributeFlags;
            Name = name;
            Namespace = ns;
            BaseClassName = baseClassName;
            ImplementsList = implementsList;
            Members = members;
            PHPDoc = phpDoc;
        }

        public PhpMemberAttributes AttributeFlags { get; }
        public Name Name { get; }
        public NamespaceDecl Namespace { get; }
        public GenericQualifiedName? BaseClassName { get; }
        public List<GenericQualifiedName> ImplementsList { get; }
        public List<TypeMemberDecl> Members { get; }
        public PHPDocBlock PHPDoc { get; }
        public QualifiedName QualifiedName { get { return NamespaceDecl.Qualify(Namespace, Name); } }
        public Declaration Declaration { get; }
        public VersionInfo Version { get { return Declaration.Version; } set { Declaration.Version = value; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitTypeDecl(this); }
    }

    /// <summary>A member of a type: methods, field and constant lists, trait uses.</summary>
    public abstract class TypeMemberDecl : LangElement
    {
        protected TypeMemberDecl(Position position, PhpMemberAttributes modifiers)
            : base(position)
        {
            Modifiers = modifiers;
        }

        public PhpMemberAttributes Modifiers { get; }
    }

    public sealed class MethodDecl : TypeMemberDecl, IHasPhpDoc
    {
        /// <summary>The name of the magic constant holding the current method's name.</summary>
        public const string MethodConstantName = "__METHOD__";

        /// <param name="body">The statements of the body; null for an abstract or interface method.</param>
        public MethodDecl(Position position, Position entireDeclarationPosition, ShortPosition headingEndPosition, ShortPosition declarationBodyPosition,
            Name name, PhpMemberAttributes modifiers, Signature signature, List<Statement> body, PHPDocBlock phpDoc)
            : base(position, modifiers)
        {
            EntireDeclarationPosition = entireDeclarationPosition;
            HeadingEndPosition = headingEndPosition;
            DeclarationBodyPosition = declarationBodyPosition;
            Name = name;
            Signature = signature;
            Body = body;
            PHPDoc = phpDoc;
        }

        public Position EntireDeclarationPosition { get; }
        public ShortPosition HeadingEndPosition { get; }
        public ShortPosition DeclarationBodyPosition { get; }
        public Name Name { get; }
        public Signature Signature { get; }
        public List<Statement> Body { get; }
        public PHPDocBlock PHPDoc { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitMethodDecl(this); }
    }

    public sealed class FunctionDecl : DeclarationStmt, IHasPhpDoc, IDeclaree
    {
        public FunctionDecl(Position position, Position entireDeclarationPosition, ShortPosition headingEndPosition, ShortPosition declarationBodyPosition,
            bool isConditional, NamespaceDecl ns, Name name, Signature signature, List<Statement> body, PHPDocBlock phpDoc)
            : base(position, entireDeclarationPosition, headingEndPosition, declarationBodyPosition)
        {
            Declaration = new Declaration(isConditional);
            Namespace = ns;
            Name = name;
            Signature = signature;
            Body = body;
            PHPDoc = phpDoc;
        }

        public NamespaceDecl Namespace { get; }
        public Name Name { get; }
        public Signature Signature { get; }
        public List<Statement> Body { get; }
        public PHPDocBlock PHPDoc { get; }
        public QualifiedName QualifiedName { get { return NamespaceDecl.Qualify(Namespace, Name); } }
        public Declaration Declaration { get; }
        public VersionInfo Version { get { return Declaration.Version; } set { Declaration.Version = value; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitFunctionDecl(this); }
    }

    /// <summary>The parameter list of a function, method or closure; AliasReturn is set for "function &amp;f()".</summary>
    public sealed class Signature
    {
        public Signature(bool aliasReturn, List<FormalParam> formalParams)
        {
            AliasReturn = aliasReturn;
            FormalParams = formalParams;
        }

        public bool AliasReturn { get; }
        public List<FormalParam> FormalParams { get; }
    }

    /// <summary>A declared parameter: [type hint] [&amp;]$name [= init value].</summary>
    public sealed class FormalParam : LangElement
    {
        public FormalParam(Position position, VariableName name, TypeRef typeHint, bool passedByRef, Expression initValue, bool isOut)
            : base(position)
        {
            Name = name;
            TypeHint = typeHint;
            PassedByRef = passedByRef;
            InitValue = initValue;
            IsOut = isOut;
        }

        public VariableName Name { get; }
        /// <summary>The class name or "array"/"callable" hint; null when there is none.</summary>
        public TypeRef TypeHint { get; }
        public bool PassedByRef { get; }
        public Expression InitValue { get; }
        public bool IsOut { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitFormalParam(this); }
    }

    /// <summary>A field list: [modifiers] $a [= init], $b ...;</summary>
    public sealed class FieldDeclList : TypeMemberDecl, IHasPhpDoc
    {
        public FieldDeclList(Position position, PhpMemberAttributes modifiers, List<FieldDecl> fields, PHPDocBlock phpDoc)
            : base(position, modifiers)
        {
            Fields = fields;
            PHPDoc = phpDoc;
        }

        public List<FieldDecl> Fields { get; }
        public PHPDocBlock PHPDoc { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitFieldDeclList(this); }
    }

    public sealed class FieldDecl : LangElement
    {
        public FieldDecl(Position position, VariableName name, Expression initializer)
            : base(position)
        {
            Name = name;
            Initializer = initializer;
        }

        public VariableName Name { get; }
        public Expression Initializer { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitFieldDecl(this); }
    }

    /// <summary>A class constant list: const A = 1, B = 2;</summary>
    public sealed class ConstDeclList : TypeMemberDecl, IHasPhpDoc
    {
        public ConstDeclList(Position position, PhpMemberAttributes modifiers, List<ClassConstantDecl> constants, PHPDocBlock phpDoc)
            : base(position, modifiers)
        {
            Constants = constants;
            PHPDoc = phpDoc;
        }

        public List<ClassConstantDecl> Constants { get; }
        public PHPDocBlock PHPDoc { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitConstDeclList(this); }
    }

    public abstract class ConstantDecl : LangElement
    {
        protected ConstantDecl(Position position, Name name, Expression initializer)
            : base(position)
        {
            Name = name;
            Initializer = initializer;
        }

        public Name Name { get; }
        public Expression Initializer { get; }
    }

    public sealed class ClassConstantDecl : ConstantDecl
    {
        public ClassConstantDecl(Position position, Name name, Expression initializer)
            : base(position, name, initializer)
        {
        }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitClassConstantDecl(this); }
    }

    /// <summary>A global constant list: const A = 1, B = 2; outside classes.</summary>
    public sealed class GlobalConstDeclList : Statement, IHasPhpDoc
    {
        public GlobalConstDeclList(Position position, List<GlobalConstantDecl> constants, PHPDocBlock phpDoc)
            : base(position)
        {
            Constants = constants;
            PHPDoc = phpDoc;
        }

        public List<GlobalConstantDecl> Constants { get; }
        public PHPDocBlock PHPDoc { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitGlobalConstDeclList(this); }
    }

    public partial class GlobalConstantDecl : ConstantDecl, IDeclaree
    {
        public GlobalConstantDecl(Position position, bool isConditional, NamespaceDecl ns, Name name, Expression initializer)
            : base(position, name, initializer)
        {
            Declaration = new Declaration(isConditional);
            Namespace = ns;
        }

        public NamespaceDecl Namespace { get; }
        public QualifiedName QualifiedName { get { return NamespaceDecl.Qualify(Namespace, Name); } }
        public Declaration Declaration { get; }
        public VersionInfo Version { get { return Declaration.Version; } set { Declaration.Version = value; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitGlobalConstantDecl(this); }
    }

    /// <summary>"use A, B { adaptations }" inside a type.</summary>
    public sealed class TraitsUse : TypeMemberDecl
    {
        /// <param name="traitAdaptationList">The adaptations of the block; empty when there is no block.</param>
        public TraitsUse(Position position, ShortPosition headingEndPosition, List<QualifiedName> traitsList,
            bool hasTraitAdaptationBlock, List<TraitAdaptation> traitAdaptationList)
            : base(position, PhpMemberAttributes.None)
        {
            HeadingEndPosition = headingEndPosition;
            TraitsList = traitsList;
            HasTraitAdaptationBlock = hasTraitAdaptationBlock;
            TraitAdaptationList = traitAdaptationList;
        }

        public ShortPosition HeadingEndPosition { get; }
        public List<QualifiedName> TraitsList { get; }
        public bool HasTraitAdaptationBlock { get; }
        public List<TraitAdaptation> TraitAdaptationList { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitTraitsUse(this); }

        /// <summary>A rule for the member [Trait::]name (Item1 is the trait when given).</summary>
        public abstract class TraitAdaptation : LangElement
        {
            protected TraitAdaptation(Position position, Tuple<QualifiedName?, Name> traitMemberName)
                : base(position)
            {
                TraitMemberName = traitMemberName;
            }

            public Tuple<QualifiedName?, Name> TraitMemberName { get; }
        }

        /// <summary>Trait::name insteadof B, C;</summary>
        public sealed class TraitAdaptationPrecedence : TraitAdaptation
        {
            public TraitAdaptationPrecedence(Position position, Tuple<QualifiedName?, Name> traitMemberName, List<QualifiedName> ignoredTypes)
                : base(position, traitMemberName)
            {
                IgnoredTypes = ignoredTypes;
            }

            public List<QualifiedName> IgnoredTypes { get; }

            public override void VisitMe(TreeVisitor visitor) { visitor.VisitTraitAdaptationPrecedence(this); }
        }

        /// <summary>[Trait::]name as [modifier] [newName]; — NewName is null when only the modifier changes.</summary>
        public sealed class TraitAdaptationAlias : TraitAdaptation
        {
            public TraitAdaptationAlias(Position position, Tuple<QualifiedName?, Name> traitMemberName, string newName, PhpMemberAttributes? newModifier)
                : base(position, traitMemberName)
            {
                NewName = newName;
                NewModifier = newModifier;
            }

            public string NewName { get; }
            public PhpMemberAttributes? NewModifier { get; }

            public override void VisitMe(TreeVisitor visitor) { visitor.VisitTraitAdaptationAlias(this); }
        }
    }
}
