namespace wusaExecutorNet.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Xunit;

    public class ProgramTests
    {
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        // Runs the built program as its own process, with the repository's stubs/ first on PATH.
        private (int exitCode, string output) Run(params string[] args)
        {
            string stubs = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
            {
                stubs = Path.GetDirectoryName(stubs);
            }
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["PATH"] = Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.Environment["STUBS_STATE"] = _dir;
            using Process proc = Process.Start(start);
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return (proc.ExitCode, output);
        }

        private string Package(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void OneArgumentPrintsUsage()
        {
            var (exitCode, output) = Run("x");
            Assert.Equal(255, exitCode);
            Assert.Contains("usage: wusaExecuterNet <path to msu file> <target log directory>", output);
        }

        [Fact]
        public void InstallsHotfixOnceAndReportsReboot()
        {
            string msu = Package("Windows6.1-KB1000001-x64.msu", "update that needs a reboot");
            string logs = Path.Combine(_dir, "logs");

            var (exitCode, output) = Run(msu, logs);
            Assert.Equal(0, exitCode);
            Assert.Contains("Installing hotfix: KB1000001", output);
            Assert.Contains("Reboot is needed for installation to complete.", output);
            Assert.True(File.Exists(Path.Combine(logs, "Windows6.1-KB1000001-x64.etl")));
            Assert.True(File.Exists(Path.Combine(logs, "Windows6.1-KB1000001-x64.log.xml")));
            string log = File.ReadAllText(Path.Combine(logs, "dorvaRex.log"));
            Assert.Contains("   " + msu, log);
            Assert.Contains("Executing windows update.", log);
            Assert.Contains("Reboot is needed for installation to complete.", log);

            (exitCode, output) = Run(msu, logs);
            Assert.Equal(0, exitCode);
            Assert.Contains("Hotfix already installed.", output);
            Assert.DoesNotContain("Executing windows update.", output);
        }

        [Fact]
        public void EmptyPackageDoesNotApply()
        {
            string msu = Package("Windows6.1-KB1000002-x64.msu", "");
            var (exitCode, output) = Run(msu, Path.Combine(_dir, "logs"));
            Assert.Equal(0, exitCode);
            Assert.Contains("Install is not needed because no updates are applicable.", output);
            Assert.DoesNotContain("Reboot", output);
        }

        [Fact]
        public void LogDirectoryThatCannotBeCreatedFails()
        {
            string file = Package("file", "");
            var (exitCode, output) = Run(Package("Windows6.1-KB1000003-x64.msu", "update"), Path.Combine(file, "logs"));
            Assert.Equal(255, exitCode);
            Assert.Contains("Unable to find/create log directory", output);
        }

        [Fact]
        public void InstallsDriverPackage()
        {
            string inf = Package("driver.inf", "[Version]\nSignature=\"$Windows NT$\"\n");
            string logs = Path.Combine(_dir, "logs");
            var (exitCode, output) = Run("-pnputil", inf, logs);
            Assert.Equal(0, exitCode);
            Assert.Contains("Driver package added successfully.", output);
            string log = File.ReadAllText(Path.Combine(logs, "dorvaRex.log"));
            Assert.Contains("Processing inf: " + inf, log);
            Assert.Contains("Driver package added successfully.", log);
        }

        [Fact]
        public void FileThatIsNoDriverPackageFails()
        {
            var (exitCode, output) = Run("-pnputil", Package("notes.inf", "no driver here"), Path.Combine(_dir, "logs"));
            Assert.Equal(255, exitCode);
            Assert.Contains("Adding the driver package failed : not a driver package.", output);
        }
    }
}
