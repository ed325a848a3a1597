/*
 * Base for the form tests: Open writes the given settings into the config file and shows a new
 * form, and the other helpers find controls, read settings back, pump messages until a condition
 * holds and answer modal dialogs. Parallel runs are turned off because every test shares that one
 * config file.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace IPSimMonitoring.Tests
{
    // Shows frmMain as Program creates it, after writing the settings it reads into this assembly's config
    public abstract class FormTest : IDisposable
    {
        protected frmMain form;

        protected void Open (params String [] settings)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration (ConfigurationUserLevel.None);
            // Clear drops keys left by an earlier test.
            config.AppSettings.Settings.Clear ();
            // Arguments alternate key and value; an odd count throws at the last key.
            for (int i = 0; i < settings.Length; i += 2)
            {
                config.AppSettings.Settings.Add (settings[i], settings[i + 1]);
            }
            config.Save (ConfigurationSaveMode.Modified);
            form = new frmMain ();
            form.Show ();
            // Lets the form handle its load and first messages before the test goes on.
            Application.DoEvents ();
        }

        protected static String Setting (String key)
        {
            // An absent key gives null instead of throwing.
            return ConfigurationManager.OpenExeConfiguration (ConfigurationUserLevel.None).AppSettings.Settings[key]?.Value;
        }

        protected T Find<T> (String name) where T : Control
        {
            // Searches nested containers; Single throws unless exactly one control has the name.
            return (T) form.Controls.Find (name, true).Single ();
        }

        // pumps the form's messages until done, for 20 seconds at the most
        protected static void WaitFor (Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew ();
            while (!done () && watch.Elapsed < TimeSpan.FromSeconds (20))
            {
                Application.DoEvents ();
                Thread.Sleep (20);
            }
            // Checked once more so that a timeout fails as an assertion.
            Assert.True (done ());
        }

        // answers the next dialog that opens on this thread
        protected static void Answer (Action<Form> answer)
        {
            // A Windows Forms timer ticks on this thread's message loop, which a modal dialog
            // keeps pumping, so it can answer a dialog that a blocking click opened.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // Any visible form other than the main one is taken to be the dialog.
                Form dialog = Application.OpenForms.Cast<Form> ().FirstOrDefault (f => !(f is frmMain) && f.Visible);
                if (dialog != null)
                {
                    // Disposed first so it does not tick again while the answer runs.
                    timer.Dispose ();
                    answer (dialog);
                }
            };
            timer.Start ();
        }

        public virtual void Dispose ()
        {
            form.Dispose ();
        }
    }
}
