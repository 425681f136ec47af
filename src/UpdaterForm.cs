/*
 * Finds MonsterStorage USB roots, checks online for a newer version for the selected root,
 * installs it and then offers a restart. Once the form is shown, DiscoverAndCheck fills the drive
 * list and calls CheckOnline. CheckOnline builds an UpdateEngine on a BackgroundWorker and shows
 * its results when the worker completes. StartUpdate runs InstallUpdate on a second worker and
 * then rewires the update button to Restart. The busy flag, set only through SetBusy, decides
 * whether the drive choice can change, whether an install can start and whether the window may
 * close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

public sealed class UpdaterForm : Form
{
    private readonly UpdateOptions options;
    private readonly ComboBox usbList = new ComboBox();
    private readonly Label currentLabel = new Label();
    private readonly Label latestLabel = new Label();
    private readonly Label statusLabel = new Label();
    private readonly TextBox releaseNotes = new TextBox();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button updateButton = new Button();
    private readonly Button cancelButton = new Button();
    private readonly Button supportButton = new Button();
    /// <summary>
    /// Holds the plain root paths in the same order as the usbList items, so a combo index maps
    /// straight to a path here.
    /// </summary>
    private readonly List<string> usbRoots = new List<string>();
    /// <summary>
    /// Replaced on every CheckOnline and assigned on the worker thread, so until that worker
    /// finishes it still holds the previous engine or null.
    /// </summary>
    private UpdateEngine engine;
    private bool busy;
    /// <summary>
    /// Set while the combo is being refilled, so the SelectedIndexChanged events raised by clearing
    /// and selecting do not start a second online check.
    /// </summary>
    private bool suppressUsbChange;

    public UpdaterForm(UpdateOptions options)
    {
        this.options = options;
        Text = "MonsterStorage Keeper 更新";
        Width = 600;
        Height = 470;
        MinimumSize = new Size(600, 470);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;

        Label title = new Label();
        title.Text = "MonsterStorage Keeper";
        title.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
        title.ForeColor = Color.FromArgb(32, 32, 32);
        title.AutoSize = true;
        title.Left = 28;
        title.Top = 22;
        Controls.Add(title);

        Label subtitle = new Label();
        subtitle.Text = "安全更新ツール  Version 0.2.3";
        subtitle.ForeColor = Color.FromArgb(90, 90, 90);
        subtitle.AutoSize = true;
        subtitle.Left = 30;
        subtitle.Top = 60;
        Controls.Add(subtitle);

        AddLabel("対象USB", 30, 100);
        usbList.Left = 150;
        usbList.Top = 94;
        usbList.Width = 400;
        usbList.DropDownStyle = ComboBoxStyle.DropDownList;
        usbList.SelectedIndexChanged += UsbSelectionChanged;
        Controls.Add(usbList);

        AddLabel("現在のバージョン", 30, 142);
        currentLabel.SetBounds(180, 142, 360, 24);
        Controls.Add(currentLabel);

        AddLabel("最新バージョン", 30, 176);
        latestLabel.SetBounds(180, 176, 360, 24);
        Controls.Add(latestLabel);

        releaseNotes.SetBounds(30, 214, 520, 82);
        releaseNotes.Multiline = true;
        releaseNotes.ReadOnly = true;
        releaseNotes.ScrollBars = ScrollBars.Vertical;
        releaseNotes.BackColor = Color.FromArgb(248, 248, 248);
        releaseNotes.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(releaseNotes);

        progress.SetBounds(30, 315, 520, 16);
        progress.Minimum = 0;
        progress.Maximum = 100;
        Controls.Add(progress);

        statusLabel.SetBounds(30, 342, 520, 42);
        statusLabel.ForeColor = Color.FromArgb(70, 70, 70);
        Controls.Add(statusLabel);

        updateButton.Text = "更新する";
        updateButton.SetBounds(330, 390, 105, 38);
        updateButton.BackColor = Color.FromArgb(255, 55, 93);
        updateButton.ForeColor = Color.White;
        updateButton.FlatStyle = FlatStyle.Flat;
        updateButton.FlatAppearance.BorderSize = 0;
        updateButton.Click += StartUpdate;
        Controls.Add(updateButton);

        cancelButton.Text = "閉じる";
        cancelButton.SetBounds(445, 390, 105, 38);
        cancelButton.Click += CancelOrClose;
        Controls.Add(cancelButton);

        supportButton.Text = "サポート";
        supportButton.SetBounds(30, 390, 105, 38);
        supportButton.Click += OpenSupport;
        Controls.Add(supportButton);

        // Discovery waits for Shown, so it starts once the window is on screen. FormClosing goes
        // through ConfirmClosing so the window cannot close while busy.
        Shown += delegate { DiscoverAndCheck(); };
        FormClosing += ConfirmClosing;
    }

    private void AddLabel(string text, int left, int top)
    {
        Label label = new Label();
        label.Text = text;
        label.Left = left;
        label.Top = top;
        label.Width = 145;
        label.Height = 24;
        label.ForeColor = Color.FromArgb(70, 70, 70);
        Controls.Add(label);
    }

    private void DiscoverAndCheck()
    {
        List<string> roots = new List<string>();
        // A root passed in through options is used only if IsMonsterStorageRoot accepts it.
        // Otherwise roots stays empty and every detected root is offered instead.
        if (!string.IsNullOrWhiteSpace(options.UsbRoot) && UpdateEngine.IsMonsterStorageRoot(options.UsbRoot))
        {
            roots.Add(Path.GetFullPath(options.UsbRoot));
        }
        if (roots.Count == 0)
        {
            roots = UpdateEngine.FindUsbRoots();
        }
        suppressUsbChange = true;
        usbRoots.Clear();
        usbRoots.AddRange(roots);
        usbList.Items.Clear();
        foreach (string root in usbRoots)
        {
            // Only the display text carries the installed version. usbRoots keeps the bare path so
            // options.UsbRoot gets a usable root.
            usbList.Items.Add(root + "  (Version " + UpdateEngine.ReadInstalledVersionForRoot(root) + ")");
        }
        // With no roots, the update button is disabled and no online check runs. The suppress flag
        // is still cleared before returning.
        if (roots.Count == 0)
        {
            statusLabel.Text = "MonsterStorage USB が見つかりません。USBを接続して更新ツールを開き直してください。";
            updateButton.Enabled = false;
            suppressUsbChange = false;
            return;
        }
        // Selecting index 0 fires SelectedIndexChanged while suppressUsbChange is still true, so
        // the handler returns early and CheckOnline is called here exactly once.
        usbList.SelectedIndex = 0;
        options.UsbRoot = usbRoots[0];
        suppressUsbChange = false;
        CheckOnline();
    }

    private void UsbSelectionChanged(object sender, EventArgs eventArgs)
    {
        // Ignores changes during a check or install and any index outside usbRoots, such as -1
        // after the items are cleared.
        if (suppressUsbChange || busy || usbList.SelectedIndex < 0 || usbList.SelectedIndex >= usbRoots.Count)
        {
            return;
        }
        options.UsbRoot = usbRoots[usbList.SelectedIndex];
        CheckOnline();
    }

    private void CheckOnline()
    {
        SetBusy(true);
        statusLabel.Text = "更新情報を確認しています...";
        BackgroundWorker worker = new BackgroundWorker();
        // Runs off the UI thread, so the engine's status and progress callbacks are routed through
        // the Safe setters, which marshal back to the form.
        worker.DoWork += delegate {
            engine = UpdateEngine.Create(options);
            engine.StatusChanged = SetStatusSafe;
            engine.ProgressChanged = SetProgressSafe;
            engine.CheckForUpdate();
        };
        // An exception thrown in DoWork arrives here as eventArgs.Error instead of crashing the
        // worker. In that case engine may be unusable, so its fields are not read.
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs eventArgs) {
            SetBusy(false);
            if (eventArgs.Error != null)
            {
                statusLabel.Text = "更新情報を取得できませんでした。サポートページから更新してください。\r\n" + eventArgs.Error.Message;
                updateButton.Enabled = false;
                return;
            }
            currentLabel.Text = engine.CurrentVersion;
            latestLabel.Text = engine.Manifest.Version;
            releaseNotes.Text = engine.Manifest.ReleaseNotes;
            // SetBusy(false) above has just re-enabled the button, so this line sets the real
            // state. Force allows reinstalling even when no update is available.
            updateButton.Enabled = engine.UpdateAvailable || options.Force;
            statusLabel.Text = engine.UpdateAvailable
                ? "新しいバージョンがあります。"
                : "現在のバージョンは最新版です。";
        };
        worker.RunWorkerAsync();
    }

    private void StartUpdate(object sender, EventArgs eventArgs)
    {
        if (engine == null || busy)
        {
            return;
        }
        DialogResult confirmation = MessageBox.Show(
            "更新中はUSBを抜かないでください。\r\n元のファイルとお客様データは変更されません。\r\n\r\n更新を開始しますか？",
            "MonsterStorage Keeper 更新",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);
        if (confirmation != DialogResult.Yes)
        {
            return;
        }
        SetBusy(true);
        // SetBusy leaves the cancel button enabled, and while busy CancelOrClose treats a click on
        // it as a stop request.
        cancelButton.Text = "停止";
        BackgroundWorker worker = new BackgroundWorker();
        worker.DoWork += delegate { engine.InstallUpdate(); };
        worker.RunWorkerCompleted += delegate(object completedSender, RunWorkerCompletedEventArgs completedArgs) {
            SetBusy(false);
            cancelButton.Text = "閉じる";
            if (completedArgs.Error != null)
            {
                // GetBaseException digs down to the innermost exception, so the message names the
                // underlying cause.
                statusLabel.Text = "更新に失敗しました。旧バージョンは復旧されました。\r\n" + completedArgs.Error.GetBaseException().Message;
                MessageBox.Show(statusLabel.Text, "MonsterStorage Keeper 更新", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            currentLabel.Text = engine.CurrentVersion;
            updateButton.Text = "再起動";
            updateButton.Enabled = !options.NoRestart;
            // Swaps the handler so the next click restarts rather than reinstalls. When NoRestart
            // is set, the button stays disabled.
            updateButton.Click -= StartUpdate;
            updateButton.Click += Restart;
            statusLabel.Text = "更新が完了しました。MonsterStorage Keeper を再起動できます。";
        };
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Close is reached only if RestartApplication returns without throwing. Otherwise the error is
    /// shown and the form stays open. busy is already false here, so ConfirmClosing lets it close.
    /// </summary>
    private void Restart(object sender, EventArgs eventArgs)
    {
        try
        {
            engine.RestartApplication();
            Close();
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "MonsterStorage Keeper 更新", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void CancelOrClose(object sender, EventArgs eventArgs)
    {
        if (!busy)
        {
            Close();
            return;
        }
        // A stop is requested only while the engine is not in its Installing phase. During that
        // phase a click does nothing and the install runs to completion.
        if (engine != null && !engine.Installing)
        {
            engine.RequestCancel();
            statusLabel.Text = "更新を停止しています...";
        }
    }

    private void OpenSupport(object sender, EventArgs eventArgs)
    {
        try
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = options.SupportUrl;
            info.UseShellExecute = true;
            Process.Start(info);
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "MonsterStorage Keeper", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ConfirmClosing(object sender, FormClosingEventArgs eventArgs)
    {
        if (!busy)
        {
            return;
        }
        // Cancels every close attempt while busy. The message differs for an install in progress
        // and for a check that can be stopped first.
        eventArgs.Cancel = true;
        MessageBox.Show(
            engine != null && engine.Installing
                ? "インストール中は閉じられません。USBを抜かないでください。"
                : "停止ボタンを押してから閉じてください。",
            "MonsterStorage Keeper 更新",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    /// <summary>
    /// The cancel button is deliberately left out, so it stays usable as Stop or Close. Callers
    /// that need a different update-button state set it after calling this.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        usbList.Enabled = !value;
        updateButton.Enabled = !value;
        supportButton.Enabled = !value;
    }

    /// <summary>
    /// BeginInvoke posts the call to the UI thread without waiting, so the engine's worker thread
    /// does not block on the form.
    /// </summary>
    private void SetStatusSafe(string value)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action<string>(SetStatusSafe), value);
            return;
        }
        statusLabel.Text = value;
    }

    private void SetProgressSafe(int value)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action<int>(SetProgressSafe), value);
            return;
        }
        // Clamps to the bar's 0–100 range, since ProgressBar.Value throws outside it. For example,
        // 130 becomes 100 and -5 becomes 0.
        progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, value));
    }
}
