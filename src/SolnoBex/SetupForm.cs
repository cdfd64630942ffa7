using SYVIREN.Product;

namespace SolnoBex;

/// <summary>
/// The setup window; with o.Uninstall set it is the uninstall window. The work runs off the UI
/// thread through Program.Run, the same steps as a silent run.
/// </summary>
internal sealed class SetupForm : Form
{
    readonly Options o;
    /// <summary>
    /// Index 0 is "auto" and the rest follow ProductLanguage.Codes, so a combo index is also an
    /// index into this array.
    /// </summary>
    readonly string[] choices = ["auto", .. ProductLanguage.Codes];
    readonly Label languageLabel = new() { Location = new Point(15, 18), AutoSize = true };
    readonly ComboBox language = new() { Location = new Point(150, 15), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly Label folderLabel = new() { Location = new Point(15, 53), AutoSize = true };
    readonly TextBox folder = new() { Location = new Point(150, 50), Width = 245 };
    readonly Button browse = new() { Location = new Point(400, 48), Width = 85 };
    readonly CheckBox option = new() { Location = new Point(15, 85), AutoSize = true };
    readonly ProgressBar bar = new() { Location = new Point(15, 120), Size = new Size(470, 20), Maximum = 1000 };
    readonly Label status = new() { Location = new Point(15, 150), Size = new Size(470, 45) };
    readonly Button run = new() { Location = new Point(300, 205), Width = 90 };
    readonly Button cancel = new() { Location = new Point(395, 205), Width = 90 };
    Task? work;
    bool relabeling;

    internal SetupForm(Options options)
    {
        o = options;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(500, 245);
        folder.Text = o.Target;
        option.Checked = o.Uninstall ? o.RemoveData : o.DesktopShortcut;
        languageLabel.Visible = language.Visible = browse.Visible = !o.Uninstall;
        folder.ReadOnly = o.Uninstall;
        Controls.AddRange([languageLabel, language, folderLabel, folder, browse, option, bar, status, run, cancel]);
        // Array.IndexOf gives -1 when the preference is not among the choices; Math.Max turns that
        // into 0, "auto".
        Relabel(Math.Max(0, Array.IndexOf(choices, ProductLanguage.Preference(o.Language))));
        language.SelectedIndexChanged += (_, _) =>
        {
            // Relabel refills the items and sets SelectedIndex, which raises this event again;
            // without the flag each relabel would start another.
            if (relabeling) return;
            o.Language = choices[language.SelectedIndex];
            Relabel(language.SelectedIndex);
        };
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = folder.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
        };
        run.Click += (_, _) => Start();
        cancel.Click += (_, _) => Close();
        // Closing while the work runs would end the process in the middle of a copy.
        FormClosing += (_, e) => e.Cancel = work is { IsCompleted: false };
        AcceptButton = run;
        CancelButton = cancel;
    }

    string T(string key) => ProductLanguage.Text(key, o.Language);

    void Relabel(int selected)
    {
        relabeling = true;
        language.Items.Clear();
        language.Items.AddRange(choices.Select(c => c == "auto" ? T("Automatic") : ProductLanguage.NativeName(c)).ToArray());
        language.SelectedIndex = selected;
        relabeling = false;
        Text = T("SYVIREN Setup");
        languageLabel.Text = T("Language");
        folderLabel.Text = T("Install folder");
        browse.Text = T("Browse…");
        option.Text = T(o.Uninstall ? "Also remove my notes and downloaded data" : "Create a desktop shortcut");
        run.Text = T(o.Uninstall ? "Uninstall" : "Install");
        cancel.Text = T("Cancel");
    }

    void Enable(bool on)
    {
        foreach (Control control in new Control[] { language, folder, browse, option, run, cancel }) control.Enabled = on;
    }

    async void Start()
    {
        // The options are read from the controls before the work starts, because the worker thread
        // only sees o.
        o.Target = folder.Text;
        if (o.Uninstall) o.RemoveData = option.Checked; else o.DesktopShortcut = option.Checked;
        Enable(false);
        status.Text = T("Working…");
        // Called on the worker thread; BeginInvoke posts the update to the UI thread and does not
        // wait for it.
        void Progress((long Done, long Total, string Name) step) => BeginInvoke(() =>
        {
            // Scaled to the bar's 0..1000, e.g. 250 of 1000 bytes gives 250. A zero Total shows 0
            // rather than dividing by zero, and Clamp holds Done above Total at 1000.
            bar.Value = step.Total > 0 ? (int)Math.Clamp(step.Done * 1000 / step.Total, 0, 1000) : 0;
            status.Text = T(step.Name);
        });
        // Invoke blocks the worker until the user answers, since the answer decides its next step.
        bool Confirm(string question) => Invoke(() => MessageBox.Show(this, T(question), "SYVIREN", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
        try
        {
            work = Task.Run(() => Program.Run(o, Progress, Confirm));
            await work;
            Environment.ExitCode = 0;
            status.Text = T("Setup finished.");
            MessageBox.Show(this, status.Text, "SYVIREN", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
        catch (Exception ex)
        {
            SetupLog.Write("ERROR " + ex);
            Environment.ExitCode = 1;
            status.Text = T(SetupErrors.Advice(ex));
            MessageBox.Show(this, status.Text, "SYVIREN", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The form stays open with its controls enabled again, so the user can change the
            // folder and retry.
            Enable(true);
        }
    }

    /// <summary>
    /// Saves a PNG picture of the window on default options.
    /// </summary>
    internal static int Render(string path)
    {
        // Placed far off screen so showing it does not flash a window at the user.
        using var form = new SetupForm(new Options()) { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
        // Child controls get their handles, and so are drawn, only once the window is shown.
        form.Show();
        using var picture = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(picture, new Rectangle(Point.Empty, picture.Size));
        // Each control is drawn at its place as well, where the window's own print leaves
        // children out.
        var client = form.PointToScreen(Point.Empty) - (Size)form.Location;
        foreach (Control control in form.Controls)
            if (control.Visible) control.DrawToBitmap(picture, new Rectangle(control.Location + (Size)client, control.Size));
        picture.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return 0;
    }
}
