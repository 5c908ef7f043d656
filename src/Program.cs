/*
 * Removes the client by running the bundled Uninstall-Client.ps1 through a hidden PowerShell and
 * returning the script's exit code as the program's own. Main first checks for administrator
 * rights and relaunches itself once through the runas verb with a marker argument. It then locates
 * the script and PowerShell and builds the command line, with Quote escaping each argument.
 * RunInteractive owns the progress window: the process starts once the window is shown, its output
 * lines are posted onto the UI thread, a timer polls for exit, and a shared finished flag decides
 * whether closing or cancelling must call StopProcessTree. Failures before the script runs return
 * their own fixed codes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// RedControl-Desinstalar: desinstalador nativo para RedControl.
/// </summary>
static class RedControlLauncher
{
    /// <summary>
    /// Windows Forms dialogs and the RichTextBox need a single-threaded apartment on the main
    /// thread.
    /// </summary>
    [STAThread]
    static int Main() {
        if (!IsAdministrator()) {
            // The marker means this instance is already the elevated relaunch. If it still lacks
            // the role, relaunching again would loop, so it stops with code 4 instead.
            if (Array.Exists(Environment.GetCommandLineArgs(), delegate(string item) { return item == "--elevated-retry"; })) {
                MessageBox.Show(
                    "RedControl no tiene permisos de administrador. Vuelve a iniciar sesión con una cuenta administradora y abre RedControl-Instalar.exe.",
                    "Desinstalar RedControl",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 4;
            }

            try {
                // ShellExecute with the runas verb raises the UAC prompt, and the new instance
                // receives the marker argument. This instance returns 0 at once without waiting,
                // so its exit code does not carry the script's result.
                Process.Start(new ProcessStartInfo {
                    FileName = Application.ExecutablePath,
                    Arguments = "--elevated-retry",
                    UseShellExecute = true,
                    Verb = "runas"
                });
                return 0;
            }
            catch (Win32Exception exception) {
                MessageBox.Show(
                    "Windows no pudo elevar RedControl. Abre RedControl-Instalar.exe con una cuenta administradora. Detalle: " + exception.Message,
                    "Desinstalar RedControl",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 4;
            }
        }

        // The script is looked up beside the executable rather than in the current directory, so
        // launching from another folder still finds it.
        string scriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall-Client.ps1");
        if (!File.Exists(scriptPath)) {
            MessageBox.Show(
                "No se encontró Uninstall-Client.ps1. Extrae el paquete ZIP completo y vuelve a intentarlo.",
                "Desinstalar RedControl",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 2;
        }

        string enrollmentCode = null;
        if (string.Equals("Uninstall-Client.ps1", "Install-Client.ps1", StringComparison.Ordinal)) {
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            if (File.Exists(configPath)) {
                Match enrollmentMatch = Regex.Match(File.ReadAllText(configPath), "\\\"enrollmentCode\\\"\\s*:\\s*\\\"([^\\\"]*)\\\"");
                if (enrollmentMatch.Success && string.IsNullOrWhiteSpace(enrollmentMatch.Groups[1].Value)) {
                    enrollmentCode = PromptEnrollmentCode();
                    if (string.IsNullOrWhiteSpace(enrollmentCode)) {
                        MessageBox.Show("Se requiere un código de inscripción del administrador.", "Desinstalar RedControl", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return 5;
                    }
                    enrollmentCode = enrollmentCode.Trim();
                    if (!Regex.IsMatch(enrollmentCode, "^[A-Za-z0-9_-]{32}$")) {
                        MessageBox.Show("El código no tiene el formato esperado. Solicita uno nuevo al administrador.", "Desinstalar RedControl", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return 5;
                    }
                }
            }
        }

        // Prefers the absolute Windows PowerShell path in the system folder. If that file is
        // absent, the bare name is left to the normal executable search.
        string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
        if (!File.Exists(powerShell)) {
            powerShell = "powershell.exe";
        }

        ProcessStartInfo start = new ProcessStartInfo();
        start.FileName = powerShell;
        // -File must come after PowerShell's own switches because everything following the script
        // path is handed to the script as its parameters. The path goes through Quote so spaces
        // and trailing backslashes survive command-line parsing.
        start.Arguments = "-NoLogo -NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File " + Quote(scriptPath);
        if (!string.IsNullOrEmpty(enrollmentCode)) {
            start.Arguments += " -EnrollmentCode " + Quote(enrollmentCode);
        }
        // Redirecting output requires UseShellExecute to be false. CreateNoWindow keeps the
        // console hidden, and the lines appear in the progress window instead.
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;

        // Blocks until the progress window closes. Returns the script's exit code, or 3 when the
        // script could not be started, its code could not be read, or the run was cancelled.
        return RunInteractive(start, "Desinstalar RedControl", "Desinstalación");
    }

    static bool IsAdministrator() {
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    static string PromptEnrollmentCode() {
        using (Form prompt = new Form()) {
            prompt.Text = "Inscribir equipo en RedControl";
            prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
            prompt.StartPosition = FormStartPosition.CenterScreen;
            prompt.ClientSize = new System.Drawing.Size(430, 155);
            prompt.MaximizeBox = false;
            prompt.MinimizeBox = false;

            using (Label label = new Label()) {
                label.Text = "Pega el código de un solo uso que te dio el administrador:";
                label.AutoSize = true;
                label.Left = 16;
                label.Top = 18;
                using (TextBox input = new TextBox()) {
                    input.Left = 16;
                    input.Top = 48;
                    input.Width = 398;
                    input.MaxLength = 100;
                    using (Button ok = new Button()) {
                        ok.Text = "Continuar";
                        ok.Left = 224;
                        ok.Top = 98;
                        ok.Width = 90;
                        ok.DialogResult = DialogResult.OK;
                        using (Button cancel = new Button()) {
                            cancel.Text = "Cancelar";
                            cancel.Left = 324;
                            cancel.Top = 98;
                            cancel.Width = 90;
                            cancel.DialogResult = DialogResult.Cancel;
                            prompt.Controls.Add(label);
                            prompt.Controls.Add(input);
                            prompt.Controls.Add(ok);
                            prompt.Controls.Add(cancel);
                            prompt.AcceptButton = ok;
                            prompt.CancelButton = cancel;
                            return prompt.ShowDialog() == DialogResult.OK ? input.Text : null;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shows the progress window, runs the prepared process inside it and returns its exit code.
    /// process, finished and exitCode are locals shared by the handlers below. All of those
    /// handlers run on the UI thread except the output callbacks.
    /// </summary>
    private static int RunInteractive(ProcessStartInfo start, string title, string verb) {
        Application.EnableVisualStyles();
        Process process = null;
        bool finished = false;
        // Starts at 3 and stays there when the run is cancelled or never starts; only the timer
        // overwrites it with a real code.
        int exitCode = 3;

        using (Form form = new Form())
        using (Label titleLabel = new Label()) {
            titleLabel.Text = verb + " de RedControl";
            titleLabel.Font = new System.Drawing.Font("Segoe UI", 14f, System.Drawing.FontStyle.Bold);
            titleLabel.Location = new System.Drawing.Point(18, 16);
            titleLabel.AutoSize = true;

            using (Label status = new Label())
            using (ProgressBar progress = new ProgressBar())
            using (RichTextBox output = new RichTextBox())
            using (Button close = new Button())
            using (Timer timer = new Timer()) {
                form.Text = title + " - RedControl";
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ClientSize = new System.Drawing.Size(650, 430);
                form.MinimumSize = new System.Drawing.Size(560, 360);
                form.ShowInTaskbar = true;
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.Controls.Add(titleLabel);

                status.Text = "Iniciando el proceso... Puedes ver cada paso en esta ventana.";
                status.Location = new System.Drawing.Point(20, 52);
                status.Size = new System.Drawing.Size(605, 24);
                form.Controls.Add(status);

                progress.Location = new System.Drawing.Point(20, 82);
                progress.Size = new System.Drawing.Size(605, 14);
                // Marquee style is used because no measurable progress is known until the process
                // exits.
                progress.Style = ProgressBarStyle.Marquee;
                progress.MarqueeAnimationSpeed = 25;
                form.Controls.Add(progress);

                output.Location = new System.Drawing.Point(20, 108);
                output.Size = new System.Drawing.Size(605, 252);
                output.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                output.ReadOnly = true;
                output.DetectUrls = false;
                output.Font = new System.Drawing.Font("Consolas", 9f);
                form.Controls.Add(output);

                close.Text = "Cancelar";
                close.Location = new System.Drawing.Point(510, 376);
                close.Size = new System.Drawing.Size(115, 32);
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                form.Controls.Add(close);

                // Called from the process's output-reading threads. BeginInvoke posts the append
                // to the UI thread without blocking the reader. Lines that arrive before the
                // handle exists or after disposal are dropped. A failed post, such as when the
                // form closes between the check and the call, is ignored.
                Action<string> append = delegate(string line) {
                    if (form.IsDisposed || !form.IsHandleCreated) {
                        return;
                    }
                    try {
                        form.BeginInvoke((MethodInvoker)delegate {
                            if (output.IsDisposed) {
                                return;
                            }
                            output.AppendText(line + Environment.NewLine);
                            // Moving the caret to the end lets ScrollToCaret keep the newest line
                            // in view.
                            output.SelectionStart = output.TextLength;
                            output.ScrollToCaret();
                        });
                    } catch {
                    }
                };

                // Once the run has finished, the button only closes the window. Before that it
                // acts as cancel: it disables itself against a second request, stops the whole
                // tree and closes. exitCode stays 3 because the timer never records a code.
                close.Click += delegate {
                    if (finished) {
                        form.Close();
                        return;
                    }
                    status.Text = "Cancelando y cerrando los procesos de instalación...";
                    close.Enabled = false;
                    StopProcessTree(process);
                    form.Close();
                };
                // Covers closing from the title bar while the script still runs. After a Cancel
                // click the tree is already gone, so the HasExited check skips a second stop.
                form.FormClosing += delegate(object sender, FormClosingEventArgs e) {
                    if (!finished && process != null && !HasExited(process)) {
                        status.Text = "Cerrando todos los procesos del instalador...";
                        StopProcessTree(process);
                    }
                };

                // Exit is detected by polling on the UI thread every 150 ms, so every state change
                // below happens on that thread and needs no locking.
                timer.Interval = 150;
                timer.Tick += delegate {
                    if (finished || process == null || !HasExited(process)) {
                        return;
                    }
                    try {
                        // HasExited is already true here. The parameterless wait also waits for
                        // the redirected streams to reach end of file, so every output line is
                        // posted before the final message.
                        process.WaitForExit();
                    } catch {
                    }
                    finished = true;
                    try {
                        exitCode = process.ExitCode;
                    } catch {
                        exitCode = 3;
                    }
                    progress.Style = ProgressBarStyle.Blocks;
                    progress.MarqueeAnimationSpeed = 0;
                    progress.Value = progress.Maximum;
                    if (exitCode == 0) {
                        status.Text = verb + " completada correctamente.";
                        append(verb + " verificada. Ya puedes cerrar esta ventana.");
                        close.Text = "Cerrar";
                        form.Icon = System.Drawing.SystemIcons.Information;
                    } else {
                        status.Text = verb + " falló (código " + exitCode + "). Revisa el detalle.";
                        append("\r\nERROR: " + verb + " terminó con código " + exitCode + ".");
                        close.Text = "Cerrar";
                        form.Icon = System.Drawing.SystemIcons.Error;
                    }
                    close.Enabled = true;
                };

                // Starting the process in Shown guarantees the window handle exists, so append can
                // post the first lines instead of dropping them.
                form.Shown += delegate {
                    try {
                        process = new Process();
                        process.StartInfo = start;
                        process.EnableRaisingEvents = true;
                        process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                            if (e.Data != null) {
                                append(e.Data);
                            }
                        };
                        process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                            if (e.Data != null) {
                                append("ERROR: " + e.Data);
                            }
                        };

                        append("Ejecutando proceso con permisos de administrador...");
                        // A false return is turned into an exception so it takes the same failure
                        // path as a thrown one.
                        if (!process.Start()) {
                            throw new InvalidOperationException("Windows no pudo iniciar PowerShell.");
                        }
                        // Asynchronous reads can begin only after Start; they feed the handlers
                        // above one line at a time.
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                        status.Text = "Proceso en ejecución. No cierres el equipo mientras termina.";
                        timer.Start();
                    } catch (Exception exception) {
                        // Setting finished makes the button only close the window, and stops
                        // anything from trying to stop a process that never ran; code 3 is
                        // returned.
                        finished = true;
                        exitCode = 3;
                        status.Text = "No se pudo iniciar el proceso.";
                        append("ERROR: " + exception.Message);
                        close.Text = "Cerrar";
                        progress.Style = ProgressBarStyle.Blocks;
                        progress.Value = 0;
                    }
                };

                // Blocks until the form closes. If the form closed before the timer saw the exit,
                // the tree is stopped again as a last guard, and the process object is then
                // released.
                Application.Run(form);
                timer.Stop();
                if (!finished) {
                    StopProcessTree(process);
                }
                if (process != null) {
                    process.Dispose();
                }
            }
        }
        return exitCode;
    }

    /// <summary>
    /// Treats a missing process, or one whose state cannot be read (for example one never started),
    /// as exited, so callers skip it instead of throwing.
    /// </summary>
    private static bool HasExited(Process process) {
        if (process == null) {
            return true;
        }
        try {
            return process.HasExited;
        } catch {
            return true;
        }
    }

    /// <summary>
    /// Stops the root process and all its descendants. taskkill with /T /F ends the whole tree by
    /// PID, and the call waits up to 5 s for taskkill to finish. If that fails or leaves the root
    /// alive, Process.Kill ends at least the root. Every step swallows errors, so cancelling never
    /// throws, and waiting is bounded at about 10 s.
    /// </summary>
    private static void StopProcessTree(Process process) {
        if (process == null || HasExited(process)) {
            return;
        }
        try {
            Process killer = Process.Start(new ProcessStartInfo {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe"),
                Arguments = "/PID " + process.Id + " /T /F",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (killer != null) {
                killer.WaitForExit(5000);
                killer.Dispose();
            }
        } catch {
        }
        try {
            if (!HasExited(process)) {
                process.Kill();
            }
        } catch {
        }
        try {
            process.WaitForExit(5000);
        } catch {
        }
    }

    /// <summary>
    /// Wraps a value in double quotes following the Windows command-line parsing rules. A run of
    /// backslashes is doubled, plus one more, only when it precedes a quote, and doubled before the
    /// closing quote; elsewhere it is kept as is. Example: C:\a b\ becomes "C:\a b\\", and a\"x
    /// becomes "a\\\"x".
    /// </summary>
    static string Quote(string value) {
        StringBuilder result = new StringBuilder("\"");
        int slashes = 0;
        foreach (char character in value) {
            if (character == '\\') {
                slashes++;
                continue;
            }
            if (character == '"') {
                result.Append('\\', (slashes * 2) + 1);
                result.Append('"');
            } else {
                result.Append('\\', slashes);
                result.Append(character);
            }
            slashes = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote appended next.
        result.Append('\\', slashes * 2);
        result.Append('"');
        return result.ToString();
    }
}
