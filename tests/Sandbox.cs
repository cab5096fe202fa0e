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

        /// <summary>
        /// Harmony's field and method helpers resolve the types they emit by assembly name and keep
        /// what they found; each sandbox's copies have the same names, so that memory is dropped.
        /// </summary>
        private static void ForgetResolvedAssemblies()
        {
            Type helper = Type.GetType("MonoMod.Utils.ReflectionHelper, 0Harmony");
            foreach (string cache in new[] { "AssemblyCache", "AssembliesCache", "ResolveReflectionCache" })
            {
                (helper?.GetField(cache, BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as System.Collections.IDictionary)?.Clear();
            }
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
            ForgetResolvedAssemblies();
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
