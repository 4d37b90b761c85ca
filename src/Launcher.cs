/*
 * Builds the launcher window and, once it is first shown, checks for a launcher update, then
 * installs or updates the game and enables the play button when a game folder is known. Both steps
 * report progress through Report to the status label and progress bar. Closing the window cancels
 * the shared token. If updating fails, the last installed version that still verifies can be
 * played.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The launcher window: shows the alpha feed's page, updates the launcher and the game, and starts
/// the installed game.
/// </summary>
public sealed class Launcher : Form
{
    private readonly HttpClient http = new HttpClient();
    /// <summary>
    /// Cancelled on FormClosing and passed to every update call, so closing the window stops
    /// pending work.
    /// </summary>
    private readonly CancellationTokenSource closing = new CancellationTokenSource();
    private readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brabeTo", "alpha");
    private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Bottom, Minimum = 0, Maximum = 100 };
    private readonly Button play = new Button { Dock = DockStyle.Bottom, Height = 40, Text = "Jugar", Enabled = false };
    /// <summary>
    /// Folder of the playable game version. It stays null until the install or the fallback finds
    /// one, and the play button stays disabled while it is null.
    /// </summary>
    private string game;

    public Launcher()
    {
        Text = "Instar World";
        ClientSize = new Size(960, 600);
        Controls.Add(new WebView2 { Dock = DockStyle.Fill, Source = new Uri(Updates.Feed) });
        Controls.Add(status);
        Controls.Add(progress);
        Controls.Add(play);
        play.Click += (sender, e) => Play();
        FormClosing += (sender, e) => closing.Cancel();
        Shown += async (sender, e) =>
        {
            try
            {
                // True means the helper has started and waits for this process to exit.
                if (await SelfUpdate.Check(http, Report, closing.Token)) { Close(); return; }
                game = await Updates.Install(root, http, Report, closing.Token);
                Report("Listo para jugar.", 100);
            }
            catch (Exception ex)
            {
                // A cancelled update means the window is closing, so the handler leaves without
                // changing any controls.
                if (closing.IsCancellationRequested) return;
                status.Text = "No se pudo actualizar. " + ex.Message;
                // An intact installed version can still be played without the feed.
                game = Updates.VerifiedCurrent(root);
            }
            play.Enabled = game != null;
        };
    }

    private void Report(string text, double percent)
    {
        status.Text = text;
        // ProgressBar.Value throws outside 0 to 100, so callers must keep percent in that range.
        // The cast truncates, so 99.9 shows as 99.
        progress.Value = (int)percent;
    }

    private void Play()
    {
        Process.Start(new ProcessStartInfo(Path.Combine(game, "treceMMO.exe")) { WorkingDirectory = game, UseShellExecute = false });
        Close();
    }
}
