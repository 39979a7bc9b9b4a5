/*
 * Tests the service's logging, its debug start and stop, and its installer. Each test counts the
 * lines in the day's log before it acts and skips them, so it checks only what it wrote.
 * ServiceTests shares the NORTEDOR collection fixture with ModuleTests, so these tests run one
 * after another against the same database server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TasksService.Tests
{
    public class LogTests
    {
        private static string LogFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", $"log_x_{DateTime.Now:yyyy-MM-dd}.txt");

        /// <summary>
        /// Gives an empty array when no log exists yet, so a count taken before the first write is
        /// 0.
        /// </summary>
        internal static string[] LogLines() => File.Exists(LogFile) ? File.ReadAllLines(LogFile) : [];

        [Fact]
        public void Log_AppendsBothLinesInOrderToTheDayFile()
        {
            // A GUID holds only hex digits and hyphens, so it can go into the regex without
            // escaping, and it matches no older line.
            string first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();

            TasksService.Log(first);
            TasksService.Log(second);

            string[] lines = LogLines();
            // Gives the index of the first line made of a bracketed timestamp to the millisecond,
            // a space and the text, or -1 if there is none.
            int Line(string text) => Array.FindIndex(lines, l => Regex.IsMatch(l, $@"^\[\d{{4}}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{{3}}\] {text}$"));
            Assert.True(Line(first) >= 0 && Line(second) > Line(first), string.Join("\n", lines));
        }
    }

    [Collection("NORTEDOR")]
    public class ServiceTests
    {
        [Fact]
        public void StartDebugThenStopDebug_LogsStartThenStop()
        {
            int before = LogTests.LogLines().Length;

            var service = new TasksService();
            service.StartDebug();
            service.StopDebug();

            string[] lines = LogTests.LogLines().Skip(before).ToArray();
            int start = Array.FindIndex(lines, l => l.EndsWith("] --- START ---"));
            Assert.True(start >= 0 && Array.FindIndex(lines, l => l.EndsWith("] --- STOP ---")) > start, string.Join("\n", lines));
            // Only the lines before START are checked for exceptions.
            Assert.DoesNotContain(lines.Take(start), l => l.Contains("Exception"));
        }

        [Fact]
        public void StartDebug_WhenTheInstanceIsNotRunning_LogsStopAndThrows()
        {
            // The ServiceController stand-in counts the instance as running while its pid file is there.
            string pidFile = Path.Combine(Path.GetTempPath(), "MSSQL$NORTEDOR.pid"), aside = pidFile + ".aside";
            int before = LogTests.LogLines().Length;

            // Moving the pid file aside makes the instance read as stopped, so StartDebug is
            // expected to time out.
            File.Move(pidFile, aside);
            try
            {
                Assert.Throws<System.ServiceProcess.TimeoutException>(() => new TasksService().StartDebug());
            }
            finally
            {
                // The file is put back even if the assertion fails, so later tests in the
                // collection see the instance running.
                File.Move(aside, pidFile);
            }

            Assert.Contains(LogTests.LogLines().Skip(before), l => l.EndsWith("] --- STOP ---"));
        }
    }

    public class InstallTests
    {
        [Fact]
        public void InstallUtil_RunsTheProjectInstallerOfTheExe()
        {
            // Installs first and then uninstalls with /u. The trailing space keeps the option
            // apart from the exe name.
            foreach (var (options, expected) in new[] { ("", "OnCommitted"), ("/u ", "OnAfterUninstall") })
            {
                var installUtil = Process.Start(new ProcessStartInfo("mono", $"/usr/lib/mono/4.5/installutil.exe {options}TasksService.exe")
                {
                    // installutil takes an argument starting with '/' for an option, so the path is relative.
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                })!;
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child process.
                string output = installUtil.StandardOutput.ReadToEnd();
                installUtil.WaitForExit();

                Assert.True(installUtil.ExitCode == 0, output);
                Assert.Contains(expected, output);
            }
        }
    }
}
