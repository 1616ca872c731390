using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Subassembly.Tests
{
    // Each test runs the stand-in host under mono, as the host program would load the subassembly.
    public class WadiBridgeParapetTests : IDisposable
    {
        /// <summary>
        /// The order the host invokes the methods, and so the order of the output lines FirstUse
        /// expects.
        /// </summary>
        private static readonly string[] CallOrder = { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" };
        /// <summary>
        /// A new random name for each test instance keeps tests from seeing each other's template
        /// or helper.
        /// </summary>
        private readonly string _rootDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _hostDirectory;
        private readonly string _subassemblyDirectory;

        public WadiBridgeParapetTests()
        {
            string buildDirectory = AppDomain.CurrentDomain.BaseDirectory;
            _hostDirectory = Directory.CreateDirectory(Path.Combine(_rootDirectory, "host")).FullName;
            _subassemblyDirectory = Directory.CreateDirectory(Path.Combine(_rootDirectory, "subassembly")).FullName;
            File.Copy(Path.Combine(buildDirectory, "Host.exe"), Path.Combine(_hostDirectory, "Host.exe"));
            File.Copy(Path.Combine(buildDirectory, "ProxyDllTemplate.tpl"), TemplatePath);
            File.Copy(Path.Combine(buildDirectory, "Subassembly.dll"), Path.Combine(_subassemblyDirectory, "Subassembly.dll"));
        }

        public void Dispose()
        {
            Directory.Delete(_rootDirectory, true);
        }

        private string TemplatePath => Path.Combine(_hostDirectory, "ProxyDllTemplate.tpl");

        /// <summary>
        /// This file exists only after a run has built it.
        /// </summary>
        private string HelperPath => Path.Combine(_subassemblyDirectory, "3f0a48bc0b334d9b94ae500a590e3537_Proxy.dll");

        private (int ExitCode, string Output, string Error) RunHost()
        {
            // Each path is quoted so a temporary path containing spaces stays one argument;
            // Subassembly.dll becomes the host's args[0].
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(_hostDirectory, "Host.exe") + "\" \"" + Path.Combine(_subassemblyDirectory, "Subassembly.dll") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // Standard error is drained asynchronously while standard output is read, so a
                // full error pipe cannot stall the child and deadlock the read.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        private void WriteTemplate(string content, TimeSpan fromHelperTime)
        {
            File.WriteAllText(TemplatePath, content);
            // A positive offset dates the template after the helper and a negative one before it;
            // the helper must already exist.
            File.SetLastWriteTime(TemplatePath, File.GetLastWriteTime(HelperPath) + fromHelperTime);
        }

        [Fact]
        public void FirstUseBuildsTheHelperAndForwardsTheFourCalls()
        {
            var run = RunHost();

            Assert.Equal(0, run.ExitCode);
            Assert.True(File.Exists(HelperPath));
            // Removing empty entries makes the comparison hold for both CRLF and LF line endings.
            Assert.Equal(CallOrder.Select(method => method + " WadiBridgeParapet 3f0a48bc0b334d9b94ae500a590e3537 13.4.1358.0"),
                run.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void LaterUsesRebuildTheHelperOnlyFromANewerTemplate()
        {
            RunHost();
            string template = File.ReadAllText(TemplatePath);

            // One minute newer than the helper, so the next run must rebuild it with the changed
            // Draw text.
            WriteTemplate(template.Replace("\"Draw ", "\"Newer Draw "), TimeSpan.FromMinutes(1));
            Assert.Contains("Newer Draw WadiBridgeParapet", RunHost().Output);

            // One minute older than the rebuilt helper, so the helper is kept and the Newer text
            // must remain.
            WriteTemplate(template.Replace("\"Draw ", "\"Older Draw "), TimeSpan.FromMinutes(-1));
            var run = RunHost();
            Assert.Contains("Newer Draw WadiBridgeParapet", run.Output);
            Assert.DoesNotContain("Older Draw", run.Output);
        }

        [Fact]
        public void TemplateGoneWhileTheHelperStaysStillForwardsTheFourCalls()
        {
            string firstOutput = RunHost().Output;
            // With only the helper left, the second run must reuse it and print exactly the first
            // output.
            File.Delete(TemplatePath);

            var run = RunHost();

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(firstOutput, run.Output);
        }

        [Fact]
        public void TemplateThatDoesNotCompileFailsAndLeavesNoHelper()
        {
            RunHost();
            // Newer than the helper, so the run attempts a rebuild that cannot compile.
            WriteTemplate("this is not C#", TimeSpan.FromMinutes(1));

            var run = RunHost();

            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("Failed to compile assembly from source!", run.Error);
            Assert.False(File.Exists(HelperPath));
        }

        [Fact]
        public void HelperWithoutTheProxyClassFailsWithTheRealCause()
        {
            RunHost();
            // The renamed namespace still compiles, but the loaded helper must then fail with a
            // TypeLoadException in the error text.
            WriteTemplate(File.ReadAllText(TemplatePath).Replace("namespace Autodesk.", "namespace Other."), TimeSpan.FromMinutes(1));

            var run = RunHost();

            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains("Failed to load assembly", run.Error);
            Assert.Contains("TypeLoadException", run.Error);
        }
    }
}
