/*
 * Runs Host.exe under mono against the subassembly DLL and checks what the run leaves behind. Each
 * test instance copies fresh builds into two temp folders of its own, so that proxy files and
 * template edits never leak between facts. RunHost passes the subassembly path and class name and
 * returns the exit code with the captured stdout and stderr. The facts check where the proxy is
 * written, the line each of the four calls prints, when a proxy is reused or rebuilt, how a
 * template that fails to compile is reported, and that a proxy still loads once the template is
 * gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each case runs the host as a mono process of its own, because the subassembly builds and
    /// loads its proxy in a static constructor that runs once a process.
    /// </summary>
    public class ProxyTests
    {
        /// <summary>
        /// Expected suffix after each method name on every line the proxy prints; its first token
        /// also names the proxy file.
        /// </summary>
        private const string Filled = " 9fc253efd5194d299daecb00308b40b0 10.3.525.0";
        /// <summary>
        /// BaseDirectory is the test output folder, as in tests/bin/Debug/&lt;framework&gt;/; four
        /// levels up from there is the repository root.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        // The host and its template go in one folder, the subassembly in another, so that a proxy
        // written beside the host instead of beside the subassembly is seen.
        private readonly string _hostDirectory = Directory.CreateTempSubdirectory().FullName;
        private readonly string _subassemblyDirectory = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// xUnit builds a new instance for each fact, so every test starts with unedited copies and
        /// no proxy.
        /// </summary>
        public ProxyTests()
        {
            string hostOutput = Path.Combine(Root, "stubs/Host/bin/Debug/net48");
            File.Copy(Path.Combine(hostOutput, "Host.exe"), HostPath("Host.exe"));
            File.Copy(Path.Combine(hostOutput, "ProxyDllTemplate.tpl"), HostPath("ProxyDllTemplate.tpl"));
            File.Copy(Path.Combine(Root, "src/bin/Debug/net48/GermanSA_Fahrbahn_ausserorts.dll"), SubassemblyPath("GermanSA_Fahrbahn_ausserorts.dll"));
        }

        private string HostPath(string name)
        {
            return Path.Combine(_hostDirectory, name);
        }

        private string SubassemblyPath(string name)
        {
            return Path.Combine(_subassemblyDirectory, name);
        }

        private (int ExitCode, string Output, string Errors) RunHost()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono");
            start.ArgumentList.Add(HostPath("Host.exe"));
            start.ArgumentList.Add(SubassemblyPath("GermanSA_Fahrbahn_ausserorts.dll"));
            start.ArgumentList.Add("Subassembly.GermanSA_Fahrbahn_ausserorts");
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                // Stderr is drained asynchronously while stdout is read, so a child that fills one
                // pipe cannot block while the other is being read.
                Task<string> errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, errors.Result);
            }
        }

        [Fact]
        public void FirstLoadBuildsProxyBesideSubassemblyAndEachCallReachesIt()
        {
            (int exitCode, string output, string errors) = RunHost();

            // Passing the host's stderr as the message shows the child's exception when the run
            // fails.
            Assert.True(exitCode == 0, errors);
            // RemoveEmptyEntries drops the empty piece after the final newline; the order must
            // match the host's call order.
            Assert.Equal(new string[] { "GetLogicalNames" + Filled, "GetInputParameters" + Filled, "GetOutputParameters" + Filled, "Draw" + Filled },
                output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.True(File.Exists(SubassemblyPath("9fc253efd5194d299daecb00308b40b0_Proxy.dll")));
            Assert.False(File.Exists(HostPath("9fc253efd5194d299daecb00308b40b0_Proxy.dll")));
        }

        [Fact]
        public void ProxyIsReusedUntilTemplateIsWrittenAfterIt()
        {
            string proxyPath = SubassemblyPath("9fc253efd5194d299daecb00308b40b0_Proxy.dll");
            Assert.Equal(0, RunHost().ExitCode);
            // This write time is the reference for telling a reused proxy from a rebuilt one.
            DateTime built = File.GetLastWriteTimeUtc(proxyPath);

            Assert.Equal(0, RunHost().ExitCode);
            // An unchanged write time after the second run shows the proxy was reused rather than
            // rebuilt.
            Assert.Equal(built, File.GetLastWriteTimeUtc(proxyPath));

            string templatePath = HostPath("ProxyDllTemplate.tpl");
            // The edit changes what every call prints, so output from a rebuilt proxy differs from
            // the old one.
            File.WriteAllText(templatePath, File.ReadAllText(templatePath).Replace("Console.WriteLine(method", "Console.WriteLine(\"edited \" + method"));
            // Setting the time to one minute after the proxy's keeps the template strictly newer,
            // whatever the clock's resolution.
            File.SetLastWriteTimeUtc(templatePath, built.AddMinutes(1));
            (int exitCode, string output, string errors) = RunHost();

            Assert.True(exitCode == 0, errors);
            Assert.StartsWith("edited GetLogicalNames" + Filled, output);
        }

        [Fact]
        public void TemplateThatDoesNotCompileFailsWithCompilerErrors()
        {
            File.AppendAllText(HostPath("ProxyDllTemplate.tpl"), "not C#");
            (int exitCode, _, string errors) = RunHost();

            Assert.NotEqual(0, exitCode);
            Assert.Contains("Failed to compile assembly from source!", errors);
            // C# compiler diagnostics carry codes beginning "CS", so this shows the compiler's own
            // errors reached stderr.
            Assert.Contains("error CS", errors);
        }

        [Fact]
        public void ExistingProxyIsLoadedWhenTemplateIsGone()
        {
            Assert.Equal(0, RunHost().ExitCode);
            // Only the proxy built by the first run remains, so the second run must load it
            // without the template.
            File.Delete(HostPath("ProxyDllTemplate.tpl"));
            (int exitCode, string output, string errors) = RunHost();

            Assert.True(exitCode == 0, errors);
            Assert.StartsWith("GetLogicalNames" + Filled, output);
        }
    }
}
