/*
 * Base fixture for tests that run through the host. Each test starts the example host in its own
 * temporary folder with console output captured in Log, and Dispose undoes both.
 */
using System;
using System.IO;
using Solvalia.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solvalia.Tests
{
    /// <summary>Starts the plug-in as the example host does, and keeps what it prints.</summary>
    public abstract class HostTest : IDisposable
    {
        private readonly TextWriter _console = System.Console.Out;
        protected readonly StringWriter Log = new StringWriter();
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "solvalia-tests", Guid.NewGuid().ToString("N"));
        protected ValheimHost Host;

        protected HostTest()
        {
            System.Console.SetOut(Log);
            Host = ValheimHost.Start(Folder);
        }

        public void Dispose()
        {
            // EngineLoop and Console.Out are shared by the whole process, so they are reset here
            // and parallel test runs are turned off for the assembly.
            EngineLoop.Reset();
            System.Console.SetOut(_console);
            Directory.Delete(Folder, true);
        }

        protected static void Near(Vector3 expected, Vector3 actual, float tolerance = .05f) =>
            Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");
    }
}
