/*
 * Runs each test body in a process of its own, as the game runs one copy of the mod: the mod's
 * static state, the engine's world and the Harmony patches of one test never reach another.
 * Main is this assembly's entry point in that process: it runs the body named by its token.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit.Sdk;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LongHaulOverhaul.Tests
{
    public static class Sandbox
    {
        /// <summary>Runs the body (a lambda that captures nothing) in a new process and fails with its output when it fails.</summary>
        public static void Run(Action body)
        {
            string host = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";
            var start = new ProcessStartInfo(host)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(typeof(Sandbox).Assembly.Location);
            start.ArgumentList.Add(body.Method.MetadataToken.ToString());
            using Process process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                string tail = output.Length > 4000 ? output.Substring(output.Length - 4000) : output;
                throw new XunitException(error.Result + Environment.NewLine + "--- output ---" + Environment.NewLine + tail);
            }
        }

        public static int Main(string[] args)
        {
            MethodBase method = typeof(Sandbox).Assembly.ManifestModule.ResolveMethod(int.Parse(args[0]));
            object target = method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType, true);
            try
            {
                method.Invoke(target, null);
                return 0;
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine(ex.InnerException);
                return 1;
            }
        }
    }
}
