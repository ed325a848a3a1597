/*
 * Drives the monitoring rows of the main form with real processes on Linux. Each test writes a
 * shell script as Wireshark into its own temp folder, points the settings at it and at the built
 * server, then clicks Run and Stop and checks labels, buttons and processes. The script logs its
 * pid and arguments, so Wiresharks reads the live ones from that log, while Servers finds server
 * processes by scanning /proc. WaitFor pumps the UI until labels and process counts agree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace IPSimMonitoring.Tests
{
    // Wireshark is a script that records its arguments and runs until it is ended; the server is the built stand-in
    public class MonitoringTests : FormTest
    {
        const String NotStarted = "Status: (monitoring not started)";
        const String InProgress = "Status: Monitoring in progress ...";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and log.
        /// </summary>
        readonly String dir = Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ());

        String Log { get { return Path.Combine (dir, "wireshark.log"); } }

        void OpenMonitoring (String server, String wireshark, bool options)
        {
            Directory.CreateDirectory (dir);
            // The script appends one line of "pid arguments" and then execs sleep, so the sleeping
            // process keeps the logged pid and can be killed by it.
            File.WriteAllText (Path.Combine (dir, "wireshark"), "#!/bin/sh\nprintf '%s\\n' \"$$ $*\" >> '" + Log + "'\nexec sleep 600\n");
            // The written file is not executable until chmod has finished.
            Process.Start ("chmod", "+x " + Path.Combine (dir, "wireshark")).WaitForExit ();
            // The server path is taken from the test output folder; options sets all three check
            // boxes alike.
            Open ("SimSocketMonitoringServer", Path.Combine (AppDomain.CurrentDomain.BaseDirectory, server),
                "Wireshark", Path.Combine (dir, wireshark), "Wireshark-Start", options.ToString (),
                "Wireshark-SequenceOff", options.ToString (), "Wireshark-ChecksumOff", options.ToString ());
        }

        void StartNetworks1And3 (bool options)
        {
            OpenMonitoring ("SimSocketMonitoringServer.exe", "wireshark", options);
            Find<Button> ("btnRun1").PerformClick ();
            Find<Button> ("btnRun3").PerformClick ();
            // Both rows and both processes of each network must be up before a test goes on.
            WaitFor (() => Find<Label> ("lblStatus1").Text == InProgress && Find<Label> ("lblStatus3").Text == InProgress
                && Wiresharks ().Count == 2 && Servers ().Length == 2);
        }

        // the running fake Wiresharks: their pid and arguments
        Dictionary<int, String> Wiresharks ()
        {
            // Each line is split at its first space into pid and arguments, and only pids still
            // running are kept.
            return (File.Exists (Log) ? File.ReadAllLines (Log) : new String [0]).Select (l => l.Split (new [] { ' ' }, 2))
                .Where (w => Running (int.Parse (w[0]))).ToDictionary (w => int.Parse (w[0]), w => w[1]);
        }

        int Wireshark (int network)
        {
            // Arguments begin with "-ni" and the pipe name, so their second word picks the
            // network; Single fails unless exactly one Wireshark matches.
            return Wiresharks ().Single (w => w.Value.Split (' ')[1] == @"\.pipeSimSocket" + network).Key;
        }

        // the argument of each running server stand-in
        static String [] Servers ()
        {
            // A server's cmdline has three entries (runtime, exe path, network number); the
            // numbers are returned sorted.
            return Directory.GetDirectories ("/proc").Select (CommandLine)
                .Where (a => a.Length == 3 && a[1].EndsWith ("SimSocketMonitoringServer.exe")).Select (a => a[2]).OrderBy (a => a).ToArray ();
        }

        static String [] CommandLine (String process)
        {
            try
            {
                // cmdline separates arguments with NUL and ends with one, which is trimmed so
                // Split gives no empty last entry.
                return File.ReadAllText (process + "/cmdline").TrimEnd ('\0').Split ('\0');
            }
            catch (IOException)
            {
                // A /proc entry that is not a process, or a process that ended meanwhile, reads as
                // empty.
                return new String [0];
            }
        }

        static bool Running (int pid)
        {
            // An ended or zombie process has an empty cmdline, while the sleeping script has at
            // least two entries.
            return CommandLine ("/proc/" + pid).Length > 1;
        }

        [Theory]
        [InlineData (true, " -k -o ip.check_checksum:FALSE -o tcp.analyze_sequence_numbers:FALSE")]
        [InlineData (false, "")]
        public void Start_RunsTheServerAndWiresharkOfEachNetwork (bool options, String optionArguments)
        {
            StartNetworks1And3 (options);

            Assert.Equal (new [] { "1", "3" }, Servers ());
            // With the options on, the form must add -k and turn off the checksum and sequence
            // checks.
            Assert.Equal (new [] { @"-ni \.pipeSimSocket1" + optionArguments, @"-ni \.pipeSimSocket3" + optionArguments },
                Wiresharks ().Values.OrderBy (a => a));
            Assert.False (Find<Button> ("btnRun1").Enabled);
            Assert.True (Find<Button> ("btnStop1").Enabled);
            Assert.Equal (NotStarted, Find<Label> ("lblStatus2").Text);

            // Ending one Wireshark must end only that network's server and reset only its row.
            Process.GetProcessById (Wireshark (1)).Kill ();
            WaitFor (() => Find<Label> ("lblStatus1").Text == NotStarted && Servers ().Length == 1);
            Assert.Equal (new [] { "3" }, Servers ());
            Assert.True (Find<Button> ("btnRun1").Enabled);
            Assert.False (Find<Button> ("btnStop1").Enabled);
            Assert.Equal (InProgress, Find<Label> ("lblStatus3").Text);
        }

        [Theory]
        [InlineData ("missing.exe", "wireshark")]
        [InlineData ("SimSocketMonitoringServer.exe", "missing")]
        public void Start_WithAMissingProgram_ShowsAnErrorAndStartsNothing (String server, String wireshark)
        {
            OpenMonitoring (server, wireshark, true);
            String caption = null;
            // Set up before the click, because the error box is modal.
            Answer (dialog =>
            {
                caption = dialog.Text;
                dialog.DialogResult = DialogResult.OK;
            });
            Find<Button> ("btnRun1").PerformClick ();

            Assert.Equal ("Error", caption);
            Assert.Empty (Servers ());
            // No log means the script never ran.
            Assert.False (File.Exists (Log));
            Assert.Equal (NotStarted, Find<Label> ("lblStatus1").Text);
        }

        [Fact]
        public void Stop_AsksAndOnYesEndsThatNetworkOnly ()
        {
            StartNetworks1And3 (true);
            int wireshark1 = Wireshark (1);

            // Answering No must leave the network running.
            Answer (dialog => dialog.DialogResult = DialogResult.No);
            Find<Button> ("btnStop1").PerformClick ();
            Assert.True (Running (wireshark1));
            Assert.Equal (InProgress, Find<Label> ("lblStatus1").Text);

            Answer (dialog => dialog.DialogResult = DialogResult.Yes);
            Find<Button> ("btnStop1").PerformClick ();
            WaitFor (() => Find<Label> ("lblStatus1").Text == NotStarted && Servers ().Length == 1);
            Assert.False (Running (wireshark1));
            Assert.Equal (new [] { "3" }, Servers ());
            Assert.Equal (InProgress, Find<Label> ("lblStatus3").Text);

            // Wireshark closed while the question is open
            Answer (dialog =>
            {
                // Wireshark 3 ends and its row resets while the question is still open; answering
                // Yes then must still leave no server.
                Process.GetProcessById (Wireshark (3)).Kill ();
                WaitFor (() => Find<Label> ("lblStatus3").Text == NotStarted);
                dialog.DialogResult = DialogResult.Yes;
            });
            Find<Button> ("btnStop3").PerformClick ();
            Assert.Empty (Servers ());
        }

        [Fact]
        public void WiresharkClosedAfterItsServerEnded_ResetsTheRow ()
        {
            StartNetworks1And3 (true);

            // pkill -f matches the whole command line, and the pattern ends in " 1", so only
            // network 1's server ends while its Wireshark keeps running.
            Process.Start ("pkill", "-f \"SimSocketMonitoringServer.exe 1$\"").WaitForExit ();
            WaitFor (() => Servers ().Length == 1);
            // Closing that Wireshark must still reset the row though its server is already gone.
            Process.GetProcessById (Wireshark (1)).Kill ();
            WaitFor (() => Find<Label> ("lblStatus1").Text == NotStarted);
            Assert.True (Find<Button> ("btnRun1").Enabled);
            Assert.Equal (InProgress, Find<Label> ("lblStatus3").Text);
        }

        [Fact]
        public void Close_WhileMonitoring_AsksAndOnYesEndsEveryNetwork ()
        {
            StartNetworks1And3 (true);

            Answer (dialog => dialog.DialogResult = DialogResult.No);
            // Answering No cancels the close, so the form stays and both Wiresharks keep running.
            form.Close ();
            Assert.False (form.IsDisposed);
            Assert.Equal (2, Wiresharks ().Count);

            Answer (dialog => dialog.DialogResult = DialogResult.Yes);
            form.Close ();
            WaitFor (() => form.IsDisposed && Servers ().Length == 0);
            Assert.Empty (Wiresharks ());
        }

        // ends what a failed test left running, so that the monitor threads end
        public override void Dispose ()
        {
            foreach (int pid in Wiresharks ().Keys)
            {
                Process.GetProcessById (pid).Kill ();
            }
            // The servers end once the form sees their Wiresharks end, so the form is disposed
            // only after that.
            WaitFor (() => Servers ().Length == 0);
            base.Dispose ();
            // The folder goes last, after the log has been read.
            Directory.Delete (dir, true);
        }
    }
}
