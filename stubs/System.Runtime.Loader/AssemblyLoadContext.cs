// Stand-in for System.Runtime.Loader 4.0.0.0, absent from Mono: Microsoft.Data.SqlClient's unix
// build references it. There is one load context, the AppDomain's.
using System;
using System.Reflection;

namespace System.Runtime.Loader
{
    public class AssemblyLoadContext
    {
        public static AssemblyLoadContext Default { get; } = new AssemblyLoadContext();

        public event Func<AssemblyLoadContext, AssemblyName, Assembly> Resolving;

        public event Action<AssemblyLoadContext> Unloading;

        public static AssemblyLoadContext GetLoadContext(Assembly assembly)
        {
            return Default;
        }

        public Assembly LoadFromAssemblyPath(string assemblyPath)
        {
            return Assembly.LoadFrom(assemblyPath);
        }
    }
}
