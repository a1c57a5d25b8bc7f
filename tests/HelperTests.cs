/*
 * Runs the built PrivatiseHelper.exe under Mono against a temporary data folder and a temporary
 * program folder. It checks that every file in data/Privatise/update lands in both folders,
 * replacing an older copy, and that the helper logs the copy step.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Privatise.Tests
{
    public class HelperTests
    {
        [Fact]
        public void HelperCopiesTheUpdateIntoTheAppAndProgramFolders()
        {
            string root = Path.Combine(Path.GetTempPath(), "helper-" + Guid.NewGuid().ToString("N"));
            string appFolder = Path.Combine(root, "data", "Privatise");
            string programFolder = Path.Combine(root, "programs", "Privatise");
            Directory.CreateDirectory(Path.Combine(appFolder, "update"));
            Directory.CreateDirectory(programFolder);
            File.WriteAllText(Path.Combine(appFolder, "update", "one.txt"), "first");
            File.WriteAllText(Path.Combine(appFolder, "update", "two.txt"), "second");
            // The program folder starts with an old two.txt, so the test shows that an existing
            // file is replaced.
            File.WriteAllText(Path.Combine(programFolder, "two.txt"), "old version");

            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrivatiseHelper.exe") + "\"");
            start.UseShellExecute = false;
            // MONO_IOMAP=all lets Mono resolve Windows-style paths, with backslashes and any
            // letter case, on this file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // These variables point the helper's folders under root, where the paths above expect
            // data/Privatise and programs/Privatise.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(root, "data");
            start.EnvironmentVariables["ProgramW6432"] = Path.Combine(root, "programs");
            using (Process helper = Process.Start(start))
            {
                // The limit is one minute, so a helper that hangs fails the test instead of
                // blocking it.
                Assert.True(helper.WaitForExit(60000));
            }

            foreach (string folder in new[] { appFolder, programFolder })
            {
                Assert.Equal("first", File.ReadAllText(Path.Combine(folder, "one.txt")));
                Assert.Equal("second", File.ReadAllText(Path.Combine(folder, "two.txt")));
            }
            Assert.Contains("UPDATE 606: Copying Files", File.ReadAllText(Path.Combine(appFolder, "Privatise.log")));
        }
    }
}
