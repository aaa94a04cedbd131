using System;
using System.Collections.Generic;
using System.IO;
using NUnit.Framework.Api;
using NUnit.Framework.Interfaces;
using NUnit.Framework.Internal;

namespace FenteDex.Tests
{
    /// <summary>
    /// Runs the tests in-process and prints "N passed, N failed". Exits 1 on a failure or when no
    /// test ran.
    /// </summary>
    static class Program
    {
        // NUnit captures Console while a test runs; the report goes to the real output.
        static readonly TextWriter Output = Console.Out;

        static int Main()
        {
            Machine.Prepare();
            var runner = new NUnitTestAssemblyRunner(new DefaultTestAssemblyBuilder());
            runner.Load(typeof(Program).Assembly, new Dictionary<string, object>());
            ITestResult result = runner.Run(new Listener(), TestFilter.Empty);
            Console.WriteLine($"{result.PassCount} passed, {result.FailCount} failed");
            return result.FailCount > 0 || result.PassCount == 0 ? 1 : 0;
        }

        class Listener : ITestListener
        {
            public void TestStarted(ITest test) { }

            public void TestFinished(ITestResult result)
            {
                if (result.HasChildren) return;
                Output.WriteLine($"{result.ResultState.Status}: {result.FullName} ({result.Duration:0.0} s)");
                if (result.ResultState.Status == TestStatus.Failed)
                    Output.WriteLine(result.Message + Environment.NewLine + result.StackTrace);
            }

            public void TestOutput(TestOutput output) { }

            public void SendMessage(TestMessage message) { }
        }
    }
}
