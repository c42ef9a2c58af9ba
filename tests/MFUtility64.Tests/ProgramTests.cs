/*
 * Runs MFUtility64.exe under Mono as a child process for each command and checks what it did
 * inside a fresh temporary folder. xUnit makes a new instance per test, so the constructor creates
 * a folder and Dispose deletes it with everything in it. A command is one argument of fields
 * joined by '@', with paths written in backslash form. MONO_IOMAP=all in the child lets those
 * paths resolve on Unix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace MFUtility64.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" form has no hyphens, and each test instance gets its own folder, so tests
        /// never see each other's files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // The temp folder as a Windows user writes it: with backslashes.
        private string Win(string name)
        {
            // For a dir of /tmp/abc and name "src", this returns \tmp\abc\src.
            return Path.Combine(dir, name).Replace('/', '\\');
        }

        // Runs MFUtility64.exe under Mono as a user does; returns what it printed.
        private static string Run(string command, ProcessStartInfo info = null)
        {
            info = info ?? new ProcessStartInfo();
            info.FileName = "mono";
            // The exe path and the command are each quoted, so the whole command reaches the
            // program as one argument even with spaces.
            info.Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MFUtility64.exe") + "\" \"" + command + "\"";
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Output(info);
        }

        private static string Output(ProcessStartInfo info)
        {
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process p = Process.Start(info))
            {
                // Reading standard output to the end before WaitForExit keeps the child from
                // blocking on a full pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        [Fact]
        public void DirectoryCopyCopiesTheTreeAndSkipsAMissingSource()
        {
            Directory.CreateDirectory(Path.Combine(dir, "src", "sub"));
            File.WriteAllText(Path.Combine(dir, "src", "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "src", "sub", "b.txt"), "b");

            Run("directorycopy@" + Win("src") + "@" + Win("dst\\new"));
            // A missing source must not create the target folder; the last assert checks this.
            Run("directorycopy@" + Win("none") + "@" + Win("nothing"));

            Assert.Equal("a", File.ReadAllText(Path.Combine(dir, "dst", "new", "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "dst", "new", "sub", "b.txt")));
            Assert.False(Directory.Exists(Path.Combine(dir, "nothing")));
        }

        [Fact]
        public void FileCopyReplacesAReadOnlyTargetAndKeepsItForAMissingSource()
        {
            string target = Path.Combine(dir, "b.txt");
            File.WriteAllText(Path.Combine(dir, "a.txt"), "new");
            File.WriteAllText(target, "old");
            // The target is read-only, yet the second copy below must still replace it.
            File.SetAttributes(target, FileAttributes.ReadOnly);

            Run("filecopy@" + Win("none.txt") + "@" + Win("b.txt"));
            Assert.Equal("old", File.ReadAllText(target));

            Run("filecopy@" + Win("a.txt") + "@" + Win("b.txt"));
            Assert.Equal("new", File.ReadAllText(target));
        }

        [Fact]
        public void RegisteRegistersOnlyADll()
        {
            File.WriteAllText(Path.Combine(dir, "x.dll"), "");
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "");

            // The program runs in another folder than the DLL's.
            Assert.Equal("regsvr32: registered " + Path.Combine(dir, "x.dll"), Run("registe@" + Win("x.dll")));
            // A path not ending in .dll prints nothing, so the trimmed output is empty.
            Assert.Equal("", Run("registe@" + Win("notes.txt")));
        }

        [Fact]
        public void SharingInfoWritesTheUsersMacEntriesAndDeletesAnOldFile()
        {
            // Mono keeps HKLM under MONO_REGISTRY_PATH; the child reads the same store.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(dir, "registry"));
            // id -u prints the numeric uid, which matches the S-1-22-1-<uid> SID built from
            // /etc/passwd.
            string keyName = @"SOFTWARE\Microsoft\Windows Media Player NSS\3.0\MAC Access Control\S-1-22-1-" + Output(new ProcessStartInfo("id", "-u"));
            var info = new ProcessStartInfo();
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");

            Run("sharinginfo", info);
            // The first Log folder found under XDG_DATA_HOME marks where the program keeps its
            // files; its parent holds the ini.
            string appDir = Directory.GetParent(Directory.GetDirectories(Path.Combine(dir, "data"), "Log", SearchOption.AllDirectories)[0]).FullName;
            string ini = Path.Combine(appDir, "SharingInfo.ini");
            // With no registry key for this user yet, the first run writes no ini.
            Assert.False(File.Exists(ini));

            File.WriteAllText(ini, "[Old]\r\nold=1\r\n");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue("00-11-22-33-44-55", 1);
                key.SetValue("66-77-88-99-AA-BB", 0);
            }
            // A domain account logged on in this session is the current user too.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\SessionData\" + Process.GetCurrentProcess().SessionId))
            {
                key.SetValue("LoggedOnUsername", @"CONTOSO\" + Environment.UserName);
            }
            Run("sharinginfo", info);
            Assert.Equal(new[] { "[Sharing]", "00-11-22-33-44-55=1", "66-77-88-99-AA-BB=0" }, File.ReadAllLines(ini));
            // The program starts icacls without waiting for it.
            var mode = new ProcessStartInfo("stat", "-c %A \"" + ini + "\"");
            // Polls up to 50 times at 100 ms, about 5 seconds, until the mode string ends in rwx.
            for (int i = 0; i < 50 && !Output(mode).EndsWith("rwx"); i++)
            {
                Thread.Sleep(100);
            }
            Assert.EndsWith("rwxrwxrwx", Output(mode));

            // Once the user's key is gone, the next run must delete the ini written earlier.
            Registry.LocalMachine.DeleteSubKeyTree(keyName);
            Run("sharinginfo", info);
            Assert.False(File.Exists(ini));
        }
    }
}
