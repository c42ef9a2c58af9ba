using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MFUtility64.Tests
{
    public class ProgramTests : IDisposable
    {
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
            return Path.Combine(dir, name).Replace('/', '\\');
        }

        // Runs MFUtility64.exe under Mono as a user does; returns what it printed.
        private static string Run(string command, ProcessStartInfo info = null)
        {
            info = info ?? new ProcessStartInfo();
            info.FileName = "mono";
            info.Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MFUtility64.exe") + "\" \"" + command + "\"";
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void DirectoryCopyCopiesTheTreeAndSkipsAMissingSource()
        {
            Directory.CreateDirectory(Path.Combine(dir, "src", "sub"));
            File.WriteAllText(Path.Combine(dir, "src", "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "src", "sub", "b.txt"), "b");

            Run("directorycopy@" + Win("src") + "@" + Win("dst\\new"));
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
            File.SetAttributes(target, FileAttributes.ReadOnly);

            Run("filecopy@" + Win("none.txt") + "@" + Win("b.txt"));
            Assert.Equal("old", File.ReadAllText(target));

            Run("filecopy@" + Win("a.txt") + "@" + Win("b.txt"));
            Assert.Equal("new", File.ReadAllText(target));
        }
    }
}
