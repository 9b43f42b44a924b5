using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MTS_API_Install.Tests
{
    // Each test runs a copy of the built installer under mono in its own temp folder, as a user runs it,
    // with stubs/ first on PATH and SCM_DIR a fresh temp folder, and reads what it prints.
    public class InstallerTests : IDisposable
    {
        private static readonly string Root = FindRoot();
        private static readonly string BuiltInstaller = Path.Combine(Root, "src", "bin", "Debug", "net48", "MTS_API_Install.exe");

        private readonly List<string> folders = new List<string>();
        private readonly string scmDir;

        public InstallerTests()
        {
            // xUnit builds a new instance for each test, so each test starts with an empty service
            // folder.
            scmDir = NewFolder("scm");
        }

        public void Dispose()
        {
            // Deletes each folder recursively, the service folder included.
            folders.ForEach(f => Directory.Delete(f, true));
        }

        [Fact]
        public void NotAdministrator_RelaunchesItselfByNameFromItsFolderAndExits()
        {
            string dir = NewFolder("relaunch");
            File.Copy(BuiltInstaller, Path.Combine(dir, "Copy.exe"));
            string target = Path.Combine(dir, "MTS_API_Install.exe");
            File.WriteAllText(target, "#!/bin/sh\necho \"relaunched $0\"\n");
            // Mode rwxr-xr-x, so user nobody can run the script.
            File.SetUnixFileMode(target, (UnixFileMode)0b111_101_101);

            // Dropping to user nobody with no groups makes the installer run without administrator
            // rights.
            string output = Run("setpriv", "--reuid=nobody", "--regid=nogroup", "--clear-groups", "mono", Path.Combine(dir, "Copy.exe"));

            Assert.Contains("relaunched " + target, output);
            Assert.DoesNotContain("Uninstall MTS_API Start", output);
        }

        [Fact]
        public void Reinstall_OverRunningOlderService_RecreatesAndStartsIt()
        {
            // A space in the folder: binPath must keep the path as one argument and store it quoted.
            // The running service stops a second after sc stop, which the installer must await.
            string dir = NewFolder("re install");
            string installer = CopyInstaller(dir);
            string mtsApi = Path.Combine(dir, "MTS_API.exe");
            File.WriteAllText(mtsApi, "");
            // Seeds an existing service with another binary, demand start and state Running.
            File.WriteAllLines(Record, new[] { "binPath=/old/MTS_API.exe", "start=demand", "state=Running" });

            string output = Run("mono", installer);

            Assert.Equal(Steps("Success"), Lines(output));
            Assert.Equal(new[] { "binPath=\"" + mtsApi + "\"", "start=auto", "state=Running" }, File.ReadAllLines(Record));
        }

        [Fact]
        public void FirstInstall_WithoutServiceProgram_CreatesServiceButFailsToStart()
        {
            string dir = NewFolder("first");
            string installer = CopyInstaller(dir);

            string output = Run("mono", installer);

            Assert.Equal(Steps("Failed"), Lines(output));
            Assert.Equal(new[] { "binPath=\"" + Path.Combine(dir, "MTS_API.exe") + "\"", "start=auto", "state=Stopped" },
                File.ReadAllLines(Record));
        }

        private string Record => Path.Combine(scmDir, "MTS_API");

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return dir.FullName;
        }

        // A fresh folder, readable by user nobody as well.
        private string NewFolder(string name)
        {
            // The 32-digit GUID suffix keeps folders from colliding across tests and runs.
            string dir = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            folders.Add(dir);
            return dir;
        }

        private static string CopyInstaller(string dir)
        {
            string installer = Path.Combine(dir, "MTS_API_Install.exe");
            File.Copy(BuiltInstaller, installer);
            return installer;
        }

        private string Run(string fileName, params string[] args)
        {
            var info = new ProcessStartInfo(fileName) { RedirectStandardOutput = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
            info.Environment["SCM_DIR"] = scmDir;
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit stops the child from blocking on a full
                // pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // What the installer prints when every step runs, with the start's result.
        private static string[] Steps(string result)
        {
            return new[] { "Uninstall MTS_API Start", "Uninstall MTS_API End", "Install MTS_API Begin",
                "Install MTS_API End", "Start MTS_API Begin", result, "Start MTS_API End" };
        }

        private static string[] Lines(string output)
        {
            // Drops empty lines and a trailing CR, so "A\r\nB\n" gives ["A", "B"].
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
        }
    }
}
