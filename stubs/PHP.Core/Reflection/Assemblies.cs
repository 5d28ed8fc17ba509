// Stand-in for the PHP compiler library (see stubs/PHP.Core/PHP.Core.csproj): assemblies, modules and source files of PHP code.
using System;
using System.IO;

namespace PHP.Core.Reflection
{
    /// <summary>The context in which libraries and compiled code are loaded; Default is the shared one.</summary>
    public sealed class ApplicationContext
    {
        public static readonly ApplicationContext Default = new ApplicationContext();

        private ApplicationContext()
        {
        }
    }

    public abstract class DAssembly
    {
        protected DAssembly(ApplicationContext applicationContext)
        {
            ApplicationContext = applicationContext;
        }

        public ApplicationContext ApplicationContext { get; }
    }

    /// <summary>An assembly of PHP code; made of modules, one per source file.</summary>
    public abstract class PhpAssembly : DAssembly
    {
        protected PhpAssembly(ApplicationContext applicationContext)
            : base(applicationContext)
        {
        }

        public abstract PhpModule GetModule(PhpSourceFile sourceFile);
    }

    /// <summary>The compiled code of one PHP source file.</summary>
    public abstract class PhpModule
    {
        protected PhpModule(DAssembly assembly)
        {
            Assembly = assembly;
        }

        public DAssembly Assembly { get; }
    }

    /// <summary>A PHP source file and the root directory of the application it belongs to.</summary>
    public sealed class PhpSourceFile
    {
        public PhpSourceFile(FullPath root, FullPath fullPath)
        {
            Root = root;
            FullPath = fullPath;
        }

        public FullPath Root { get; }
        public FullPath FullPath { get; }

        public override string ToString() { return FullPath.ToString(); }
    }
}

namespace PHP.Core
{
    /// <summary>An absolute path; a relative one is taken from the current directory.</summary>
    public sealed class FullPath
    {
        private readonly string path;

        public FullPath(string path)
        {
            this.path = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, path));
        }

        public override string ToString() { return path; }
    }
}
