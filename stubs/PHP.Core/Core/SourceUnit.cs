// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): source units, which parse a text into an AST, and compilation units.
using System;
using System.Collections.Generic;
using System.IO;
using PHP.Core.AST;
using PHP.Core.Parsers;

namespace PHP.Core
{
    /// <summary>A source text of a compilation unit; Parse builds its AST.</summary>
    public abstract class SourceUnit
    {
        protected SourceUnit(CompilationUnitBase compilationUnit)
        {
            CompilationUnit = compilationUnit;
        }

        public CompilationUnitBase CompilationUnit { get; }

        /// <summary>The tree Parse built; null before.</summary>
        public GlobalCode Ast { get; private set; }

        /// <summary>Whether statements other than declarations may stand outside functions and classes.</summary>
        public bool AllowGlobalCode { get; set; } = true;

        /// <summary>The use aliases written outside any namespace: alias to aliased name.</summary>
        public Dictionary<string, QualifiedName> Aliases { get; } = new Dictionary<string, QualifiedName>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The line of the original source a line of this unit comes from.</summary>
        public virtual int GetMappedLine(int line)
        {
            return line;
        }

        /// <summary>The full path of the file a line of this unit comes from.</summary>
        public abstract string GetMappedFullSourcePath(int line);

        protected abstract TextReader GetReader();

        /// <summary>
        /// Parses the text into <see cref="Ast"/>. Errors go to the sink; a compilation unit that is an
        /// <see cref="ICommentsSink"/> or <see cref="IReductionsSink"/> is told of tags, comments and declarations as they are read.
        /// </summary>
        public void Parse(ErrorSink errors, CompilationUnitBase compilationUnit, Position initialPosition, LanguageFeatures features)
        {
            using (TextReader reader = GetReader())
            {
                var scanner = new Scanner(initialPosition, reader, this, errors, compilationUnit as ICommentsSink, features);
                Ast = new Parser().Parse(scanner, compilationUnit as IReductionsSink);
            }
        }

        internal void ReportError(ErrorSink errors, int id, string message, Position position)
        {
            if (errors != null)
                errors.Add(id, message, ErrorSeverity.Error, GetMappedFullSourcePath(position.FirstLine),
                    new ErrorPosition(GetMappedLine(position.FirstLine), position.FirstColumn, GetMappedLine(position.LastLine), position.LastColumn));
        }
    }

    /// <summary>A unit of compilation whose source units declare functions, classes and constants.</summary>
    public abstract partial class CompilationUnitBase
    {
        public abstract bool IsPure { get; }
        public abstract bool IsTransient { get; }

        /// <summary>
        /// Whether a declaration of a name that is declared already may be kept as another version of it:
        /// so it may when either is conditional; two unconditional declarations are reported as a redeclaration.
        /// </summary>
        protected bool CheckDeclaration(ErrorSink errors, IDeclaree declaree, Declaration existing)
        {
            if (declaree.Declaration.IsConditional || existing.IsConditional)
                return true;
            var element = declaree as LangElement;
            SourceUnit unit = declaree.Declaration.SourceUnit;
            if (unit != null && element != null)
                unit.ReportError(errors, Parser.RedeclarationErrorId, string.Format("'{0}' is already declared", declaree.QualifiedName), element.Position);
            return false;
        }

        /// <summary>Adds the declaration as the last version of the group the existing declaration starts.</summary>
        protected void AddVersionToGroup(Declaration declaration, Declaration existing)
        {
            if (existing.Version == null)
                existing.Version = new VersionInfo(1, null);
            Declaration lastVersion = existing;
            while (lastVersion.Version.Next != null)
                lastVersion = lastVersion.Version.Next;
            int index = lastVersion.Version.Index;
            lastVersion.Version = new VersionInfo(index, declaration);
            declaration.Version = new VersionInfo(index + 1, null);
        }
    }
}

namespace PHP.Core.AST
{
    public partial class GlobalCode
    {
        /// <summary>The source unit the tree was parsed from.</summary>
        public SourceUnit SourceUnit { get; internal set; }
    }

    public partial class Declaration
    {
        /// <summary>The source unit the declaration is in.</summary>
        public SourceUnit SourceUnit { get; internal set; }

        /// <summary>The place of the declaration in the group of versions of its name; null while it is the only one.</summary>
        public VersionInfo Version { get; set; }
    }
}
