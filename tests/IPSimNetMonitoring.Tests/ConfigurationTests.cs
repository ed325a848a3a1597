/*
 * Checks how the main form shows and saves its settings. Each test writes app settings through
 * Open, shows a new form, drives its controls by name and reads the config file back with Setting.
 * Values are compared as exact strings, which also pins down case: saved values in any case are
 * read, and a toggled box stores "True" or "False".
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace IPSimMonitoring.Tests
{
    public class ConfigurationTests : FormTest
    {
        [Fact]
        public void Start_ShowsTheSavedSettings ()
        {
            // "False" and "true" differ in case, and the asserts expect both to be read as
            // booleans.
            Open ("SimSocketMonitoringServer", "/opt/sim/SimSocketMonitoringServer.exe", "Wireshark", "/usr/bin/wireshark",
                "Wireshark-Start", "False", "Wireshark-SequenceOff", "true", "Wireshark-ChecksumOff", "false");

            Assert.Equal ("/opt/sim/SimSocketMonitoringServer.exe", Find<TextBox> ("txtSimSocketMonitoring").Text);
            Assert.Equal ("/usr/bin/wireshark", Find<TextBox> ("txtWireshark").Text);
            Assert.False (Find<CheckBox> ("cbStart").Checked);
            Assert.True (Find<CheckBox> ("cbSequenceWarning").Checked);
            Assert.False (Find<CheckBox> ("cbChecksumWarning").Checked);
        }

        [Fact]
        public void Options_AreSavedAtOnce_ButNotWhileLoading ()
        {
            Open ("SimSocketMonitoringServer", "a", "Wireshark", "b",
                "Wireshark-Start", "false", "Wireshark-SequenceOff", "false", "Wireshark-ChecksumOff", "false");
            foreach (String [] option in new [] { new [] { "cbStart", "Wireshark-Start" },
                new [] { "cbSequenceWarning", "Wireshark-SequenceOff" }, new [] { "cbChecksumWarning", "Wireshark-ChecksumOff" } })
            {
                CheckBox box = Find<CheckBox> (option[0]);
                // The lowercase "false" written by Open must still be there, so loading the boxes
                // must not save them.
                Assert.Equal ("false", Setting (option[1]));
                // Setting reopens the config file, so the new value must already be saved when the
                // setter returns.
                box.Checked = true;
                Assert.Equal ("True", Setting (option[1]));
                box.Checked = false;
                Assert.Equal ("False", Setting (option[1]));
            }
        }

        [Theory]
        [InlineData ("btnOpenSSM", "txtSimSocketMonitoring", "SimSocketMonitoringServer", "SimSocketMonitoringServer.exe")]
        [InlineData ("btnOpenWireshark", "txtWireshark", "Wireshark", "Wireshark.exe")]
        public void Find_PutsTheChosenFileIntoTheBoxAndTheConfig (String button, String box, String key, String name)
        {
            Open ("SimSocketMonitoringServer", "a", "Wireshark", "b",
                "Wireshark-Start", "True", "Wireshark-SequenceOff", "True", "Wireshark-ChecksumOff", "True");
            String file = Path.Combine (Path.GetTempPath (), name);
            // An open-file dialog by default accepts only a name that exists, so the file is
            // created first.
            File.WriteAllText (file, "");
            // Shows the second tab so that the browse button is visible; PerformClick does nothing
            // for a control that cannot be selected.
            Find<TabControl> ("tabControl1").SelectedIndex = 1;

            // Set up before the click, because the click opens a modal dialog and returns only
            // after the timer's handler has filled in the name and pressed Open.
            Answer (dialog =>
            {
                // In this dialog the second combo box holds the file name.
                dialog.Controls.OfType<ComboBox> ().ElementAt (1).Text = file;
                dialog.Controls.OfType<Button> ().First (b => b.Text.Contains ("Open")).PerformClick ();
            });
            Find<Button> (button).PerformClick ();

            Assert.Equal (file, Find<TextBox> (box).Text);
            Assert.Equal (file, Setting (key));
        }
    }
}
