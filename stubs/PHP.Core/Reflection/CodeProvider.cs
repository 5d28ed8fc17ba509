// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): the CodeDOM provider of PHP.
using System;
using System.CodeDom.Compiler;

namespace PHP.Core.CodeDom
{
    /// <summary>The CodeDOM provider named to the IDE for PHP files. It has no code generator or compiler.</summary>
    public sealed class PhpCodeProvider : CodeDomProvider
    {
        public override string FileExtension => "php";

        [Obsolete]
        public override ICodeGenerator CreateGenerator() { throw new NotSupportedException(); }

        [Obsolete]
        public override ICodeCompiler CreateCompiler() { throw new NotSupportedException(); }
    }
}
