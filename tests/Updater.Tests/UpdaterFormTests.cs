using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class UpdaterFormTests
{
    private static readonly byte[] NewPackage = TestHost.Zip(TestHost.AppEntry, "new app");
    /// <summary>
    /// Static across tests, so tests compare counts against their own starting value.
    /// </summary>
    private static readonly List<Form> Answered = new List<Form>();

    private static UpdaterForm Show(params string[] args)
    {
        // Background results post back to this thread, which PumpUntil pumps.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        UpdaterForm form = new UpdaterForm(UpdateOptions.Parse(args));
        form.Show();
        return form;
    }

    /// <summary>
    /// Pumps messages for up to 30 seconds, then asserts the condition.
    /// </summary>
    private static void PumpUntil(Func<bool> done)
    {
        DateTime end = DateTime.Now.AddSeconds(30);
        while (!done() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    /// <summary>
    /// Searches only the form's direct controls, by exact text.
    /// </summary>
    private static Control Find(Form form, string text)
    {
        foreach (Control control in form.Controls)
        {
            if (control.Text == text) return control;
        }
        return null;
    }

    private static bool Shows(Form form, string part)
    {
        foreach (Control control in form.Controls)
        {
            if (control.Text.Contains(part)) return true;
        }
        return false;
    }

    // Answers every message box from now on with Yes (or OK), as a user would; Answered keeps them all.
    private static void AnswerMessageBoxes()
    {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        timer.Interval = 50;
        timer.Tick += delegate
        {
            foreach (Form open in new List<Form>(Application.OpenForms.Cast<Form>()))
            {
                // A closed modal box can stay in OpenForms until the next pump, so handled boxes
                // are skipped.
                if (!open.Modal || Answered.Contains(open)) continue;
                Answered.Add(open);
                // Setting DialogResult on a modal form closes it.
                open.DialogResult = DialogResult.Yes;
            }
        };
        timer.Start();
    }

    private static void Run(string file, string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    [Fact]
    public void WindowShowsTheInstalledAndLatestVersionsWithTheNotes()
    {
        using (TestHost host = new TestHost())
        {
            host.PublishUpdate("0.2.4", NewPackage);
            UpdaterForm form = Show("--usb-root", host.MakeUsb("0.2.0"));
            PumpUntil(delegate { return Find(form, "0.2.4") != null; });
            Assert.NotNull(Find(form, "0.2.0"));
            Assert.NotNull(Find(form, "Notes for 0.2.4"));
            Assert.NotNull(Find(form, "新しいバージョンがあります。"));
            Assert.True(Find(form, "更新する").Enabled);
            form.Close();
        }
    }

    [Fact]
    public void WindowListsTheMountedUsbsAndChecksTheOneChosen()
    {
        using (TestHost host = new TestHost())
        {
            host.PublishUpdate("0.2.4", NewPackage);
            // With no --usb-root and no USB found, the update button stays disabled.
            UpdaterForm none = Show();
            PumpUntil(delegate { return Shows(none, "MonsterStorage USB が見つかりません。"); });
            Assert.False(Find(none, "更新する").Enabled);
            none.Close();

            string first = host.MakeUsb("0.1.0");
            string second = host.MakeUsb("0.2.0");
            // A bind mount of each folder onto itself makes it a mount point, which is how the
            // window finds USBs. Unmounts run in reverse order in finally blocks.
            Run("mount", "--bind \"" + first + "\" \"" + first + "\"");
            try
            {
                Run("mount", "--bind \"" + second + "\" \"" + second + "\"");
                string workingDirectory = Environment.CurrentDirectory;
                try
                {
                    Environment.CurrentDirectory = first;
                    UpdaterForm form = Show();
                    PumpUntil(delegate { return Find(form, "0.2.4") != null; });
                    ComboBox list = form.Controls.OfType<ComboBox>().Single();
                    Assert.Equal(2, list.Items.Count);
                    Assert.Contains(first + "  (Version 0.1.0)", list.Items.Cast<string>());
                    Assert.Contains(second + "  (Version 0.2.0)", list.Items.Cast<string>());
                    // Whichever USB sits at index 1, its version must not show until it is
                    // selected.
                    string chosen = ((string)list.Items[1]).Contains("0.1.0") ? "0.1.0" : "0.2.0";
                    Assert.Null(Find(form, chosen));
                    list.SelectedIndex = 1;
                    PumpUntil(delegate { return Find(form, chosen) != null; });
                    form.Close();
                }
                finally
                {
                    Environment.CurrentDirectory = workingDirectory;
                    Run("umount", "\"" + second + "\"");
                }
            }
            finally
            {
                Run("umount", "\"" + first + "\"");
            }
        }
    }

    [Fact]
    public void WindowUpdatesAfterConfirmationAndRestartsTheKeeper()
    {
        using (TestHost host = new TestHost())
        {
            host.PublishUpdate("0.2.4", NewPackage);
            string usb = host.MakeUsb("0.2.0");
            // The launcher script must be executable for the restart to run it.
            Run("chmod", "+x \"" + Path.Combine(usb, "MonsterStorage Keeper.exe") + "\"");
            UpdaterForm form = Show("--usb-root", usb);
            PumpUntil(delegate { return Find(form, "0.2.4") != null; });
            AnswerMessageBoxes();
            int boxes = Answered.Count;
            Button update = (Button)Find(form, "更新する");
            update.PerformClick();
            PumpUntil(delegate { return update.Text == "再起動"; });
            // Exactly one box, the confirmation, is answered during the update.
            Assert.Equal(boxes + 1, Answered.Count);
            Assert.Equal("new app", TestHost.App(usb, "current"));
            Assert.True(update.Enabled);

            // The second click, labelled for restart, starts the keeper and disposes the form.
            update.PerformClick();
            PumpUntil(delegate { return File.Exists(Path.Combine(usb, "keeper.log")); });
            Assert.True(form.IsDisposed);
        }
    }

    [Fact]
    public void StopCancelsTheDownloadUntilTheNextUpdateAndClosingWhileBusyIsRefused()
    {
        using (TestHost host = new TestHost())
        {
            // The package response stops halfway and waits on Release, keeping the download busy.
            host.StallPath = "package.zip";
            host.PublishUpdate("0.2.4", NewPackage);
            string usb = host.MakeUsb("0.2.0");
            UpdaterForm form = Show("--usb-root", usb);
            PumpUntil(delegate { return Find(form, "0.2.4") != null; });
            AnswerMessageBoxes();
            int boxes = Answered.Count;
            ((Button)Find(form, "更新する")).PerformClick();
            PumpUntil(delegate { return host.Stalled.WaitOne(0); });

            // Closing while busy is refused, so the form stays alive. Together with the update
            // confirmation that makes two boxes.
            form.Close();
            Assert.False(form.IsDisposed);
            Assert.Equal(boxes + 2, Answered.Count);

            ((Button)Find(form, "停止")).PerformClick();
            // The stop must work even though the server is still blocked mid-response, and current
            // stays untouched.
            PumpUntil(delegate { return Shows(form, "更新をキャンセルしました。"); });
            Assert.Equal("old app", TestHost.App(usb, "current"));

            // The cancel only affects that run. The next update downloads in full and installs.
            host.StallPath = "";
            ((Button)Find(form, "更新する")).PerformClick();
            PumpUntil(delegate { return Find(form, "再起動") != null; });
            Assert.Equal("new app", TestHost.App(usb, "current"));
            form.Close();
            // Once idle, closing goes through.
            Assert.True(form.IsDisposed);
        }
    }
}
