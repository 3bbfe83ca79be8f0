/*
 * Runs the built Update.exe under mono as a child process, the way a user would, and checks both
 * its console output and the files, processes and service it leaves behind. Each test gets a fresh
 * temp root holding app/Update.exe with the update folder beside it, plus an install folder whose
 * path is written to the registry; Dispose deletes the root. Registry state lives in one store
 * shared by every test through MONO_REGISTRY_PATH, so the constructor clears the service key and
 * rewrites the install path before each test. The service test depends on ServiceController
 * reading ImagePath from that store and launching the program it names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The updater kills processes by name, so its runs must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Update.Tests
{
    // Each test runs the built Update.exe under Mono as a user would, from a folder of its own,
    // with a registry store of this test process's own.
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Holds the ImagePath that ServiceController launches; the constructor deletes it so a
        /// service registered by an earlier test is never started.
        /// </summary>
        const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\FastOSAPIService";
        /// <summary>
        /// The GUID keeps each test's folder separate, since xUnit creates a new instance for every
        /// test.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "update-test-" + Guid.NewGuid().ToString("N"));
        string UpdateFolder => Path.Combine(root, "app", "fastosapi");
        string Install => Path.Combine(root, "install");

        static UpdateTests()
        {
            // Set before this process first touches Registry; Run's ProcessStartInfo starts from
            // this environment, so Update.exe reads and writes the same store.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "update-test-registry"));
        }

        public UpdateTests()
        {
            Directory.CreateDirectory(UpdateFolder);
            Directory.CreateDirectory(Install);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update.exe"), Path.Combine(root, "app", "Update.exe"));
            // Passing false means a missing key is ignored rather than thrown on.
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            SetInstallPath(Install);
        }

        public void Dispose() => Directory.Delete(root, true);

        static void SetInstallPath(string path)
        {
            // Deleting before recreating means a null path leaves no key at all, which is the
            // "install path unreadable" case.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\FastOSAPI", false);
            if (path != null)
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\FastOSAPI"))
                    key.SetValue("Path", path);
        }

        static void Write(string folder, string name, string text)
        {
            // Creates parent folders, so names such as "sub/b.txt" work.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name)));
            File.WriteAllText(Path.Combine(folder, name), text);
        }

        string Run()
        {
            var start = new ProcessStartInfo("mono", Path.Combine(root, "app", "Update.exe"))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            };
            // Lets Windows-style paths, with backslashes or a different casing, resolve on Linux.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Makes the child write non-ASCII messages as UTF-8, matching StandardOutputEncoding.
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (var process = Process.Start(start))
            {
                // Any wait for a key then sees end of input at once, so the updater exits and
                // ReadToEnd can return.
                process.StandardInput.Close();
                return process.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void EnvironmentCheckRefusesAndCopiesNothing()
        {
            Write(UpdateFolder, "a.txt", "new");
            SetInstallPath(null);
            // Three refusals in turn: no install path, an install path that does not exist, and no
            // update folder; after all three the install folder must still be empty.
            Assert.Contains("获取FastOSAPI安装目录失败，终止更新", Run());
            SetInstallPath(Path.Combine(root, "missing"));
            Assert.Contains("FastOSAPI安装目录" + Path.Combine(root, "missing") + "不存在，终止更新", Run());
            SetInstallPath(Install);
            Directory.Move(UpdateFolder, Path.Combine(root, "elsewhere"));
            Assert.Contains("找不到FastOSAPI更新目录：", Run());
            Assert.Empty(Directory.GetFileSystemEntries(Install));
        }

        [Fact]
        public void StopsFastOSAPIProcessesInAnyCasingAndLeavesOthers()
        {
            // The first two names match the target only when case is ignored; "other" checks that
            // unrelated processes survive.
            var fakes = new[] { "FastOSAPI", "fastosapirmservice", "other" };
            foreach (var name in fakes)
                File.Copy("/bin/sleep", Path.Combine(root, name));
            // Copies of sleep are named so that each process is listed under its file name.
            var processes = Array.ConvertAll(fakes, name => Process.Start(Path.Combine(root, name), "60"));
            try
            {
                Assert.Contains("正在停止fastosapirmservice", Run());
                Assert.True(processes[0].WaitForExit(5000) && processes[1].WaitForExit(5000));
                Assert.False(processes[2].HasExited);
            }
            finally
            {
                // Runs even when an assertion fails, so no sleep outlives the test.
                foreach (var process in processes)
                    if (!process.HasExited)
                        process.Kill();
            }
        }

        [Fact]
        public void CopyOverwritesAddsSubfolderFilesAndKeepsInstallOnlyFiles()
        {
            Write(UpdateFolder, "a.txt", "new");
            Write(UpdateFolder, "sub/b.txt", "sub");
            Write(Install, "a.txt", "old");
            Write(Install, "keep.txt", "keep");
            Assert.Contains("文件更新完成...", Run());
            Assert.Equal("new", File.ReadAllText(Path.Combine(Install, "a.txt")));
            Assert.Equal("sub", File.ReadAllText(Path.Combine(Install, "sub", "b.txt")));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(Install, "keep.txt")));
        }

        [Fact]
        public void CopyFailureInSubfolderStopsTheUpdate()
        {
            Write(UpdateFolder, "conf/app.json", "{}");
            // A file named conf blocks creating the conf folder, so copying conf/app.json fails.
            Write(Install, "conf", "a file");
            var output = Run();
            Assert.Contains("更新文件出现错误；", output);
            Assert.Contains("文件更新失败，终止更新，按任意键退出...", output);
            Assert.DoesNotContain("正在启动服务...", output);
        }

        [Fact]
        public void StartsTheServiceFromTheInstallFolder()
        {
            var pidFile = Path.Combine(root, "service.pid");
            // exec keeps the recorded pid on the sleeping process; redirecting its output stops it
            // holding Run's stdout pipe open, which would make ReadToEnd wait the full 60 seconds.
            Write(UpdateFolder, "FastOSAPIService", "#!/bin/sh\necho $$ > " + pidFile + "\nexec sleep 60 >/dev/null 2>&1\n");
            Process.Start("chmod", "+x " + Path.Combine(UpdateFolder, "FastOSAPIService")).WaitForExit();
            using (var key = Registry.LocalMachine.CreateSubKey(ServiceKey))
                key.SetValue("ImagePath", Path.Combine(Install, "FastOSAPIService"));
            var output = Run();
            // Waits at most 50 × 100 ms = 5 seconds for the script to record its pid.
            for (var i = 0; i < 50 && !File.Exists(pidFile); i++)
                Thread.Sleep(100);
            // Gives echo time to finish writing after the file first appears.
            Thread.Sleep(100);
            var service = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile)));
            try
            {
                Assert.Contains("服务启动完成...\n完成本次更新，感谢您的使用，按任意键退出...", output);
                Assert.False(service.HasExited);
            }
            finally
            {
                service.Kill();
            }
        }
    }
}
