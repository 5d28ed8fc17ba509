// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): a source unit over text held in memory, and the module of a compilation unit.
using System.IO;
using System.Text;
using PHP.Core.Reflection;

namespace PHP.Core
{
    /// <summary>A source unit of a file whose text is given rather than read from the file.</summary>
    public class VirtualSourceFileUnit : SourceUnit
    {
        private readonly string code;
        private readonly PhpSourceFile sourceFile;

        /// <param name="encoding">The encoding the text was decoded with; the text is given already decoded.</param>
        public VirtualSourceFileUnit(CompilationUnitBase compilationUnit, string code, PhpSourceFile sourceFile, Encoding encoding)
            : base(compilationUnit)
        {
            this.code = code;
            this.sourceFile = sourceFile;
        }

        public override string GetMappedFullSourcePath(int line)
        {
            return sourceFile.FullPath.ToString();
        }

        protected override TextReader GetReader()
        {
            return new StringReader(code);
        }
    }

    public abstract partial class CompilationUnitBase
    {
        /// <summary>The module the unit's declarations belong to.</summary>
        protected PhpModule module;
    }
}
