/*
 * Tests the Program's cleanup of a DMSR folder under XDG_CONFIG_HOME. Each test makes a fresh
 * temporary home, writes empty files with back-dated write times, runs HandleDMSRLog or the entry
 * point, and then checks which files remain.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace DMService.Tests
{
    // One class, so the tests run one at a time: each points XDG_CONFIG_HOME (%APPDATA% under Mono) at a folder of its own.
    public class ProgramTests
    {
        static string NewDMSRFolder()
        {
            // A new Guid folder keeps each test's files apart from earlier tests and runs.
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            return Directory.CreateDirectory(Path.Combine(home, "DMSR")).FullName;
        }

        static string MakeFile(string folder, string name, int minutesOld)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "");
            // File age comes from the write time; passing 6 makes the file six minutes old, which
            // is past the five-minute limit.
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-minutesOld));
            return path;
        }

        [Fact]
        public void WithDumpDeletesDumpsAndLogsOverFiveMinutes()
        {
            string dir = NewDMSRFolder();
            string dump = MakeFile(dir, "a.dmp", 0);
            string upper = MakeFile(dir, "X.DMP", 0), bare = MakeFile(dir, ".dmp", 0);
            string oldLog = MakeFile(dir, "old.log", 6), newLog = MakeFile(dir, "new.log", 0);

            new Program().HandleDMSRLog();

            Assert.False(File.Exists(dump) || File.Exists(oldLog));
            // Upper-case X.DMP and a file named only .dmp are expected to be left in place.
            Assert.True(File.Exists(upper) && File.Exists(bare) && File.Exists(newLog));
        }

        [Fact]
        public void WithoutDumpDeletesOnlyLogsOverThirtyMinutes()
        {
            // The first call runs against a missing DMSR folder and must not throw.
            Directory.Delete(NewDMSRFolder());
            new Program().HandleDMSRLog();

            string dir = NewDMSRFolder();
            string oldLog = MakeFile(dir, "old.log", 31), tenMinutes = MakeFile(dir, "ten.log", 10);

            new Program().HandleDMSRLog();

            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(tenMinutes));
        }

        [Fact]
        public void SecondLaunchPrintsAndDeletesNothing()
        {
            string dump = MakeFile(NewDMSRFolder(), "a.dmp", 0);
            TextWriter console = Console.Out;
            var output = new StringWriter();
            bool createNew;
            // Holding the named mutex makes the entry point see another instance as already
            // running.
            using (var held = new Mutex(true, "DMSR DMService APP", out createNew))
            {
                Assert.True(createNew);
                Console.SetOut(output);
                // Main runs with empty arguments while the console output is captured.
                try { typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }); }
                finally { Console.SetOut(console); held.ReleaseMutex(); }
            }
            Assert.Equal("", output.ToString());
            Assert.True(File.Exists(dump));
        }
    }
}
