/*
 * Tests ReconnectorPlugin against the stub host and the stub drive mapper. Each test gets a fresh
 * temporary folder as WNET_ROOT, holding reachable shares for X: and Y: only, and registers the
 * two dialogs and the plug-in with the window manager. Console output is captured so that window
 * and dialog text can be asserted on. Network sets which drives are remembered and connected, and
 * Connected reads back what the plug-in mapped. The debug log is one shared file, so log checks
 * look only at lines written after a recorded count.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using MediaPortal.Dialogs;
using MediaPortal.GUI.Library;
using NDR_Log;
using NetworkDriveReconnector;
using Xunit;

namespace NetworkDriveReconnector.Tests
{
    // One class: the tests share the timer, the log, the window manager and WNET_ROOT.
    public class ReconnectorPluginTests : IDisposable
    {
        /// <summary>
        /// The log sits at a fixed machine-wide path and is never deleted, so it keeps lines from
        /// earlier tests and runs.
        /// </summary>
        static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Team MediaPortal", "MediaPortal", "log", "NetDriveReconnector_Debug.log");
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly TextWriter console = Console.Out;
        readonly StringWriter screen = new StringWriter();
        readonly ReconnectorPlugin plugin = new ReconnectorPlugin();

        // The shares of X: and Y: exist, the share of Z: is missing.
        public ReconnectorPluginTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "shares", "nas", "x"));
            Directory.CreateDirectory(Path.Combine(root, "shares", "nas", "y"));
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
            // WNET_ROOT is process-wide, and this points the stub cNetworkDrive at this test's
            // folder.
            Environment.SetEnvironmentVariable("WNET_ROOT", root);
            GUIGraphicsContext.Skin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "skin");
            GUIWindowManager.Add(new GUIDialogOK());
            GUIWindowManager.Add(new GUIDialogText());
            // Add stores windows by id in a dictionary, so each test's plug-in replaces the one
            // before it.
            GUIWindowManager.Add(plugin);
            Console.SetOut(screen);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            // Removes the shares and the network files; the log file stays.
            Directory.Delete(root, true);
        }

        void Network(string remembered, string connected)
        {
            // Each letter becomes one line, so "XY" writes one line for X: and one for Y:.
            File.WriteAllText(Path.Combine(root, "remembered"), String.Concat(remembered.Select(Line)));
            File.WriteAllText(Path.Combine(root, "connected"), String.Concat(connected.Select(Line)));
        }

        static string Line(char letter)
        {
            // For 'Z' this gives "Z: \\nas\z", the drive-then-share form that the stub splits on
            // the space.
            return letter + @": \\nas\" + Char.ToLower(letter) + "\n";
        }

        string Connected()
        {
            // The first letters are sorted, so the result is "XY" whatever order the plug-in
            // mapped the drives in.
            return String.Concat(File.ReadAllLines(Path.Combine(root, "connected")).Select(line => line[0]).OrderBy(c => c));
        }

        static string[] LogLines()
        {
            // FileShare.ReadWrite allows the read while the log may still be open for writing, and
            // OpenOrCreate makes a missing log read as empty.
            using (StreamReader reader = new StreamReader(new FileStream(LogFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r')).ToArray();
            }
        }

        // Starts the plug-in with every drive mapped, so that the start-up thread ends at once, then opens its window.
        void OpenWindow(string remembered, string connected)
        {
            Network("X", "X");
            Assert.True(plugin.Init());
            // Waits at most 10 seconds, and fails the test if the start-up work has not set
            // stopRecheck by then.
            Assert.True(SpinWait.SpinUntil(() => plugin.stopRecheck, 10000));
            // The network is changed only after that wait, so the start-up reconnect cannot alter
            // the state the window then shows.
            Network(remembered, connected);
            GUIWindowManager.ActivateWindow(plugin.GetWindowId());
        }

        [Fact]
        public void StartUpThreadMapsTheRememberedDrives()
        {
            Network("XY", "X");
            int before = LogLines().Length;
            Assert.True(plugin.Init());
            // Init returns before its thread is done, so this polls the new log lines for the
            // success line.
            Assert.True(SpinWait.SpinUntil(() => LogLines().Skip(before).Any(line => line.EndsWith("NDR: O.K.")), 10000));
            Assert.Equal("XY", Connected());
        }

        [Fact]
        public void RecheckReconnectsUntilNoneIsLeftThenTurnsTheTimerOff()
        {
            System.Timers.Timer timer;
            // With the shares folder moved away, every MapDrive throws, so this first pass leaves
            // Y: unmapped.
            Directory.Move(Path.Combine(root, "shares"), Path.Combine(root, "down"));
            Network("XY", "X");
            plugin.starterthread();
            Assert.False(plugin.stopRecheck);
            Directory.Move(Path.Combine(root, "down"), Path.Combine(root, "shares"));
            // Calling the handler directly, with null sender and arguments, stands in for a timer
            // tick.
            plugin.OnTimedEvent(null, null);
            Assert.Equal("XY", Connected());
            Assert.False(plugin.stopRecheck);

            // The second tick finds nothing left to map and sets stopRecheck, and the third is
            // expected to disable the private static timer, which is read through reflection.
            plugin.OnTimedEvent(null, null);
            Assert.True(plugin.stopRecheck);
            plugin.OnTimedEvent(null, null);
            timer = (System.Timers.Timer)typeof(ReconnectorPlugin).GetField("checkTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.False(timer.Enabled);
        }

        [Fact]
        public void WindowListsEachDriveWithItsStatus()
        {
            OpenWindow("XYZ", "XY");
            // Control 7 lists the remembered drives and control 8 gives each drive's status in the
            // same order.
            Assert.Contains("7 list: X:, Y:, Z:", screen.ToString());
            Assert.Contains("8 list: connected, connected, disconnected", screen.ToString());
        }

        [Fact]
        public void ReconnectButtonMapsTheDrivesAndShowsTheDialog()
        {
            OpenWindow("XY", "X");
            GUIWindowManager.SendClick(3);
            Assert.Equal("XY", Connected());
            Assert.Contains("[Reconncting all Drives]" + Environment.NewLine + "Trying to reconnect all Drives!", screen.ToString());
        }

        [Fact]
        public void StatusButtonShowsOneLinePerDrive()
        {
            OpenWindow("XZ", "X");
            GUIWindowManager.SendClick(4);
            // Each status line ends in "\r\n", whatever Environment.NewLine is.
            Assert.Contains("[Show Status]" + Environment.NewLine + "X: - connected\r\nZ: - disconnected\r\n", screen.ToString());
            Directory.Delete(Path.Combine(root, "shares"), true);
            // With every share removed, the same button is expected to show the dialog with an
            // empty body.
            GUIWindowManager.SendClick(4);
            Assert.EndsWith("[Show Status]" + Environment.NewLine + Environment.NewLine, screen.ToString());
        }

        [Fact]
        public void DebugAppendsATimestampedLine()
        {
            NDR_Log_core.Debug("written at {0}", root);
            // Expects a date, a time with six fractional digits, a bracketed field and then the
            // message.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{6} \[.*\]: written at " + Regex.Escape(root) + "$", LogLines().Last());
        }

        [Fact]
        public void LogDropsTheSixthIdenticalLineInARow()
        {
            // Six identical calls in a row should leave only five lines.
            for (int i = 0; i < 6; i++) NDR_Log_core.Debug("same {0}", root);
            Assert.Equal(5, LogLines().Count(line => line.EndsWith("same " + root)));
            // A different line in between resets the count, so the next "same" line is written
            // again.
            NDR_Log_core.Debug("other {0}", root);
            NDR_Log_core.Debug("same {0}", root);
            Assert.Equal(6, LogLines().Count(line => line.EndsWith("same " + root)));
        }

        [Fact]
        public void MissingShareStaysDisconnectedAndOnlyItsErrorIsLoggedWithDebugOff()
        {
            Network("XYZ", "X");
            int before = LogLines().Length;
            // With DEBUG off, the only new log line expected is the mapping error for Z:.
            plugin.DEBUG = false;
            plugin.reconnectDrives();
            Assert.Equal("XY", Connected());
            Assert.False(plugin.stopRecheck);
            Assert.EndsWith(@"ERROR: Cannot map drive! - The network path was not found: \\nas\z", LogLines().Skip(before).Single());
        }
    }
}
