/*
 * Runs each test body in a fresh load of the stand-ins, the mod and this test assembly, so the
 * mod's static state, the engine's world and the Harmony patches of one test never reach another.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LongHaulOverhaul.Tests
{
    public static class Sandbox
    {
        private static readonly string[] Fresh = { "Stubs", "LongHaulOverhaul", "LongHaulOverhaul.Tests" };

        private sealed class Context : AssemblyLoadContext
        {
            private readonly string folder;

            public Context(string folder) : base("test-sandbox")
            {
                this.folder = folder;
            }

            protected override Assembly Load(AssemblyName name) =>
                Array.IndexOf(Fresh, name.Name) >= 0 ? LoadFromAssemblyPath(Path.Combine(folder, name.Name + ".dll")) : null;
        }

        /// <summary>Runs the body (a lambda that captures nothing) in its own load of the assemblies.</summary>
        public static void Run(Action body)
        {
            MethodInfo method = body.Method;
            string folder = Path.GetDirectoryName(typeof(Sandbox).Assembly.Location);
            var context = new Context(folder);
            Assembly tests = context.LoadFromAssemblyName(typeof(Sandbox).Assembly.GetName());
            MethodBase copy = tests.ManifestModule.ResolveMethod(method.MetadataToken);
            object target = copy.IsStatic ? null : Activator.CreateInstance(copy.DeclaringType, true);
            try
            {
                copy.Invoke(target, null);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}
