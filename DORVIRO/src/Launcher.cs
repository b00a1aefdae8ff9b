/*
 * Runs a bundled PowerShell script from the launcher folder beside the executable while showing a
 * small dialog with a marquee progress bar. If the script is missing, a message box appears and
 * nothing starts. The script starts only once the dialog is shown. Its redirected output updates
 * the label, and the dialog closes when the process exits, which ends Application.Run.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class Launcher
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // BaseDirectory is the executable's folder, so the script path does not depend on the
        // current working directory.
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string launcherDirectory = Path.Combine(root, "launcher");
        string script = Path.Combine(launcherDirectory, "DORVIRO.ps1");
        if (!File.Exists(script))
        {
            MessageBox.Show("Распакуйте архив полностью. Папка launcher должна находиться рядом с DORVIRO.exe.", "DORVIRO");
            return;
        }
        using (Form window = new Form())
        using (Process process = new Process())
        {
            window.Text = "DORVIRO";
            window.ClientSize = new Size(390, 105);
            window.FormBorderStyle = FormBorderStyle.FixedDialog;
            window.StartPosition = FormStartPosition.CenterScreen;
            window.MaximizeBox = false;
            window.MinimizeBox = false;
            // With no control box the user cannot close the dialog. It closes only through the
            // Exited handler or a start failure.
            window.ControlBox = false;
            Label message = new Label { Left = 16, Top = 19, Width = 358, Height = 25, Text = "Проверяем обновления лаунчера…" };
            ProgressBar progress = new ProgressBar { Left = 16, Top = 55, Width = 358, Height = 17, Style = ProgressBarStyle.Marquee };
            window.Controls.Add(message);
            window.Controls.Add(progress);
            // PowerShell is taken from the system directory rather than PATH. No console window is
            // created, and stdout is redirected so progress lines can be read.
            process.StartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\"",
                WorkingDirectory = launcherDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            // Without this the Exited handler never fires and the dialog would stay open.
            process.EnableRaisingEvents = true;
            // Output lines arrive on a thread-pool thread. Only lines with the exact "DORVIRO:
            // downloading " prefix change the label; a null Data marks the end of the stream.
            process.OutputDataReceived += (_, e) => {
                if (e.Data != null && e.Data.StartsWith("DORVIRO: downloading ", StringComparison.Ordinal) && !window.IsDisposed)
                {
                    // For example "DORVIRO: downloading 1.2.3..." yields "1.2.3", because trailing
                    // dots and spaces are trimmed.
                    string version = e.Data.Substring("DORVIRO: downloading ".Length).TrimEnd('.', ' ');
                    // BeginInvoke moves the label update to the UI thread. If the window handle is
                    // already gone it throws InvalidOperationException, which is ignored.
                    try { window.BeginInvoke(new Action(() => { message.Text = "Скачиваем обновление " + version + "…"; })); }
                    catch (InvalidOperationException) { }
                }
            };
            process.Exited += (_, e) => {
                try { window.BeginInvoke(new Action(window.Close)); }
                catch (InvalidOperationException) { }
            };
            // Starting here guarantees the window handle exists before either handler calls
            // BeginInvoke.
            window.Shown += (_, e) => {
                // BeginOutputReadLine is valid only after Start with stdout redirected.
                try { process.Start(); process.BeginOutputReadLine(); }
                catch (Exception ex) { MessageBox.Show(window, "Не удалось запустить лаунчер. " + ex.Message, "DORVIRO"); window.Close(); }
            };
            Application.Run(window);
        }
    }
}
