/*
 * Runs up to eight simulated-network captures side by side. Each Start button launches the
 * monitoring server hidden, passing it the row's network number, then starts Wireshark reading
 * from a named pipe built from that number. A per-capture thread waits for Wireshark to exit,
 * kills the matching monitoring process and restores that row's buttons and status label through
 * Invoke. Paths and Wireshark option checkboxes are read from the executable's appSettings at
 * construction and written back whenever they change. The Stop buttons and the closing handler
 * find each running Wireshark in an eight-slot array indexed by network number minus one.
 */
#region Using directives

using System;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Configuration;

#endregion

namespace IPSimMonitoring
{
    public partial class frmMain : Form
    {

        #region Local declarations

        /// <summary>
        /// Set from the Tag of the Start button last clicked, a string such as "3"; the capture
        /// thread does not read it.
        /// </summary>
        private String IPNet = "";
        /// <summary>
        /// Wireshark -o preference overrides, appended only when the matching checkbox is checked;
        /// the surrounding spaces keep them apart when concatenated.
        /// </summary>
        private String sequenceWarning = " -o tcp.analyze_sequence_numbers:FALSE ";
        private String checksumWarning = " -o ip.check_checksum:FALSE ";
        /// <summary>
        /// The X is replaced by the network number, so "3" gives \\.\pipe\SimSocket3, which
        /// Wireshark is told to capture from.
        /// </summary>
        private String pipeName = @"\\.\pipe\SimSocketX";

        /// <summary>
        /// True only while the constructor copies saved values into the checkboxes, so their
        /// CheckedChanged handlers do not write those same values straight back.
        /// </summary>
        bool loading = false;

        /// <summary>
        /// Opened in the constructor and reused by saveConfig; if opening throws, it stays null and
        /// saveConfig returns false.
        /// </summary>
        Configuration config;

        /// <summary>
        /// Slot index is the row Tag minus one; a slot stays null until that row's Start has been
        /// clicked.
        /// </summary>
        private Process [] _wireshark = new Process[8];
        #endregion

        #region Code

        #region Constructor
        
        public frmMain ()
        {

            InitializeComponent ();
      
            // Setting Checked below fires CheckedChanged, which must be muted during loading.
            loading = true;
            //opens the configuration file
            try
            {
                // Any exception in this block, such as a missing key, ends it early, so later
                // controls keep their designer defaults.
                config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                //checks for SimSocketMonitoring application
                this.txtSimSocketMonitoring.Text = config.AppSettings.Settings["SimSocketMonitoringServer"].Value;
                //finds Wireshark application
                this.txtWireshark.Text = config.AppSettings.Settings["Wireshark"].Value;
                //start wireshark monitoring automatically
                this.cbStart.Checked = config.AppSettings.Settings["Wireshark-Start"].Value.ToUpper().Equals("TRUE") ? true : false;
                // ToUpper makes the test case-insensitive, so "True" as written by saveConfig
                // matches; any other text gives false.
                this.cbSequenceWarning.Checked = config.AppSettings.Settings["Wireshark-SequenceOff"].Value.ToUpper().Equals("TRUE") ? true : false;
                this.cbChecksumWarning.Checked = config.AppSettings.Settings["Wireshark-ChecksumOff"].Value.ToUpper().Equals("TRUE") ? true : false;
            }
            catch
            {

            }
            loading = false;

        }
        
        #endregion

        #region Control Events

        /// <summary>
        /// Both executables must exist before anything is started, so a bad path starts neither
        /// process.
        /// </summary>
        private void btnRun_Click(object sender, EventArgs e)
        {
            if (!File.Exists(txtSimSocketMonitoring.Text))
            {
                MessageBox.Show("SimSocketMonitoringServer.exe file is not located. Please check the configuration tab.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (!File.Exists(txtWireshark.Text))
            {
                MessageBox.Show("Wireshark.exe file is not located. Please check the configuration tab.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Button btnStart = sender as Button;
            IPNet = btnStart.Tag.ToString();
            // For example, btnRun3 has Tag "3", giving index 2.
            int index = int.Parse(IPNet) - 1;

             //1. Launch SimSocketMonitoring.exe with the IPNet as parameter
            Process monitoring = new Process();
            Process wireshark = new Process();

            monitoring.StartInfo.FileName = txtSimSocketMonitoring.Text;
            monitoring.StartInfo.Arguments = IPNet;
            monitoring.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // The monitoring server starts here on the UI thread; Wireshark is only configured now
            // and starts on the background thread.
            monitoring.Start();

            //2. Launch wireshark with params 
            wireshark.StartInfo.FileName = txtWireshark.Text;
            wireshark.StartInfo.Arguments = getWiresharkParams(IPNet);
            wireshark.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;
            // Stored before it starts so Stop and form closing can reach it; this replaces
            // whatever process the slot held before.
            _wireshark[index] = wireshark;

            // The row's Stop button and status label are looked up by the same Tag on the UI
            // thread, before the worker thread needs them.
            Button btnStop = findStop(IPNet);
            Label lblStatus = findStatus(IPNet);

            Thread monitor = new Thread(new ThreadStart(() =>
            {
                wireshark.Start();

                // The controls belong to the UI thread, so each update is marshalled through
                // Invoke.
                btnStart.Invoke(new Action(() =>
                {
                    btnStart.Enabled = false;
                }));
                btnStop.Invoke(new Action(() =>
                {
                    btnStop.Enabled = true;
                }));
                lblStatus.Invoke(new Action(() =>
                {
                    lblStatus.Text = "Status: Monitoring in progress ...";
                }));

                // Returns whenever Wireshark ends, whether the user closes it, btnStop_Click kills
                // it or form closing kills it.
                wireshark.WaitForExit();
                // This ties the monitoring server's lifetime to its Wireshark instance.
                if (!monitoring.HasExited)
                {
                    monitoring.Kill();
                }
                // Invoke throws if the form has already been closed and disposed; the reset is
                // then skipped.
                try
                {
                    btnStart.Invoke(new Action(() =>
                    {
                        btnStart.Enabled = true;
                    }));
                    btnStop.Invoke(new Action(() =>
                    {
                        btnStop.Enabled = false;
                    }));
                    lblStatus.Invoke(new Action(() =>
                    {
                        lblStatus.Text = "Status: (monitoring not started)";
                    }));
                }
                catch
                { 
                }
            }));
            // Threads are foreground by default, so the application process stays alive until this
            // Wireshark exits.
            monitor.Start();
        }

        /// <summary>
        /// Returns the last Run-named button whose Tag equals IPNet, or null if there is none.
        /// </summary>
        private Button findStart (String IPNet)
        {
            Button btn = null;
            // Start and Stop buttons share a Tag, so the name decides which kind is matched.
            foreach (Button b in gbIPNets.Controls.OfType<Button>())
            {
                if (b.Name.Contains("Run") && b.Tag.ToString().Equals(IPNet))
                {
                    btn = b;
                }
            }
            return btn;
        }
        private Button findStop (String IPNet)
        {
            Button btn = null;
            foreach (Button b in gbIPNets.Controls.OfType<Button>())
            {
                if (b.Name.Contains("Stop") && b.Tag.ToString().Equals(IPNet))
                {
                    btn = b;
                }
            }
            return btn;
        }

        /// <summary>
        /// Only the lblStatusN labels carry a Tag; because &amp;&amp; short-circuits, the
        /// SimSocketN labels, whose Tag is null, are rejected by name before Tag.ToString() is
        /// called.
        /// </summary>
        private Label findStatus(String IPNet)
        {
            Label lbl = null;
            foreach (Label l in gbIPNets.Controls.OfType<Label>())
            {
                if (l.Name.Contains("Status") && l.Tag.ToString().Equals(IPNet))
                {
                    lbl = l;
                }
            }
            return lbl;
        }
        /// <summary>
        /// With "2" and all three boxes checked this gives " -ni \\.\pipe\SimSocket2 -k  -o
        /// ip.check_checksum:FALSE  -o tcp.analyze_sequence_numbers:FALSE ", where -n turns off
        /// name resolution and -k starts capturing at once.
        /// </summary>
        private String getWiresharkParams(String IPNet)
        {
            String wiresharkParams = " -ni ";
            wiresharkParams += pipeName.Replace("X", IPNet);
            if (cbStart.Checked)
            {
                wiresharkParams += " -k ";
            }
            if (cbChecksumWarning.Checked)
            {
                wiresharkParams += checksumWarning;
            }
            if (cbSequenceWarning.Checked)
            {
                wiresharkParams += sequenceWarning;
            }
            return wiresharkParams;
        }

        private void btnOpenSSM_Click(object sender, EventArgs e)
        {
            String file = "";
            ofdFind.Title = "Locate the SimSocketMonitoringServer.exe file";
            ofdFind.FileName = "SimSocketMonitoringServer.exe";
            ofdFind.Filter = "SimSocketMonitoringServer.exe|SimSocketMonitoringServer.exe";
            // On Cancel both the text box and the configuration stay unchanged.
            if (ofdFind.ShowDialog() == DialogResult.OK)
            {
                file = ofdFind.FileName;
                txtSimSocketMonitoring.Text = file;
                saveConfig("SimSocketMonitoringServer", file);
            }

        }

        private void btnOpenWireshark_Click(object sender, EventArgs e)
        {
            String file = "";
            ofdFind.Title = "Locate the Wireshark.exe file";
            ofdFind.FileName = @"Wireshark.exe";
            ofdFind.Filter = "Wireshark.exe|Wireshark.exe";
            // The dialog is shared, so this initial folder also carries into a later search for
            // the monitoring server.
            ofdFind.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (ofdFind.ShowDialog() == DialogResult.OK)
            {
                file = ofdFind.FileName;
                txtWireshark.Text = file;
                saveConfig("Wireshark", file);
            }
        }

        /// <summary>
        /// Killing Wireshark releases the run thread's WaitForExit, and that thread then kills the
        /// monitoring server and resets the row.
        /// </summary>
        private void btnStop_Click(object sender, EventArgs e)
        {
            DialogResult answer = MessageBox.Show("This action will stop all packet monitoring in Wireshark without any saving. Are you sure you want to continue?", "Forcefull stopping of Monitoring", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer == DialogResult.Yes)
            {
                Button btnStop = sender as Button;
                // For example, btnStop5 has Tag "5", giving slot 4.
                int index = int.Parse (btnStop.Tag.ToString()) - 1;
                if (!_wireshark[index].HasExited)
                {
                    _wireshark[index].Kill();
                }
            }
        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            Boolean anyMonitoring = false;
            // Null slots belong to rows that were never started and are skipped.
            for (int i = 0; i < _wireshark.Length; i++)
            {
                if (_wireshark[i] != null && !_wireshark[i].HasExited)
                {
                    anyMonitoring = true;
                    break;
                }
            }
            // With no live Wireshark the form closes without asking.
            if (anyMonitoring)
            {
                DialogResult answer = MessageBox.Show("You have active monitoring running. Are you sure you want to stop them all without saving?", "Forcefull stopping of Monitoring", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (answer == DialogResult.Yes)
                {
                    //close the process
                    for (int i = 0; i < _wireshark.Length; i++)
                    {
                        if (_wireshark[i] != null && !_wireshark[i].HasExited)
                        {
                            // Each kill also lets that row's thread stop its monitoring server.
                            _wireshark[i].Kill();
                        }
                    }
                    e.Cancel = false;
                    
                }
                else
                {
                    // Answering No keeps the form open and leaves every capture running.
                    e.Cancel = true;
                }

            }

        }

        private void cbStart_CheckedChanged(object sender, EventArgs e)
        {
            if(!loading)
            {
                // bool.ToString() stores "True" or "False", which the constructor reads
                // case-insensitively.
                Boolean saved = saveConfig("Wireshark-Start", cbStart.Checked.ToString());
                if(!saved)
                {
                    MessageBox.Show("Problem when saving to the configuration file... ", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void cbSequenceWarning_CheckedChanged(object sender, EventArgs e)
        {
            if(!loading)
            {
                Boolean saved = saveConfig("Wireshark-SequenceOff", cbSequenceWarning.Checked.ToString());
                if(!saved)
                {
                    MessageBox.Show("Problem when saving to the configuration file... ", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void cbChecksumWarning_CheckedChanged(object sender, EventArgs e)
        {
            if(!loading)
            {
                Boolean saved = saveConfig("Wireshark-ChecksumOff", cbChecksumWarning.Checked.ToString());
                if(!saved)
                {
                    MessageBox.Show("Problem when saving to the configuration file... ", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        #region Helpers

        /// <summary>
        /// Replaces the key's entry by removing and re-adding it, then saves. Any exception,
        /// including a null config, makes it return false instead of throwing.
        /// </summary>
        private Boolean saveConfig(String key, String value)
        {
            Boolean ok = false;
            try
            {
                //save settings in the configuration file
                config.AppSettings.Settings.Remove(key);
                config.AppSettings.Settings.Add(key, value);
                // Modified mode writes only the settings that changed.
                config.Save(ConfigurationSaveMode.Modified);
                // Refreshing makes later ConfigurationManager reads see the new value rather than
                // the cached section.
                ConfigurationManager.RefreshSection(@"appSettings");
                ok = true;
            }
            catch
            {
                //no panic
            }

            return ok;
        }

	    #endregion

        #endregion

        #endregion
    }

}
