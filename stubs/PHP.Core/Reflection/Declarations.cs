// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): the reflection entities of declarations.
using PHP.Core.Reflection;

namespace PHP.Core.AST
{
    public partial class TypeDecl
    {
        private PhpType type;

        public PhpType Type => type ?? (type = new PhpType(this));
    }

    public partial class GlobalConstantDecl
    {
        private GlobalConstant constant;

        public GlobalConstant Constant => constant ?? (constant = new GlobalConstant(QualifiedName.ToString()));
    }
}

namespace PHP.Core
{
    public partial class GlobalConstant : DMember
    {
    }
}
