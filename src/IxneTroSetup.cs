/*
 * Installs a desktop app from a zip embedded in this executable, either through a fixed-size
 * WinForms dialog or, with command-line switches, headlessly or as a screenshot of the dialog.
 * InstallEngine.Install extracts the payload into a uniquely named sibling staging folder, where
 * Extract checks every file against the payload's SHA256SUMS.txt. It then carries over files from
 * an existing install, renames that install to a timestamped backup, and moves the staging folder
 * into place. SetupWindow runs Install on a worker thread and marshals progress values back to the
 * UI thread. Shortcuts and the per-user uninstall registry entry are written only when Install is
 * called with integrate set, which the dialog always does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class InstallEngine
{
    /// <summary>
    /// Opened under Registry.CurrentUser in Install, so the uninstall entry belongs to the current
    /// user only.
    /// </summary>
    public const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxneTroDesktop";
    /// <summary>
    /// Per-user default location, shown read-only in the dialog and always used by it; the headless
    /// switches pass their own path instead.
    /// </summary>
    public static readonly string Target = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",
        "IxneTro");

    /// <summary>
    /// Reports progress from 0 to 75 while writing entries, leaving 75–100 for Install's later
    /// steps, and finishes by calling Verify on the same folder.
    /// </summary>
    public static void Extract(string target, Action<int> progress)
    {
        target = Path.GetFullPath(target);
        Directory.CreateDirectory(target);
        using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("IxneTroPayload.zip"))
        using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            var i = 0;
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // Zip entry names use '/', so they are converted before combining and normalising,
                // which also resolves any ".." segments for the check below.
                var outPath = Path.GetFullPath(Path.Combine(target, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                // Appending the separator means that a sibling folder sharing the prefix (for
                // example "IxneTro2") or the target itself does not pass this check. Entries that
                // resolve outside the target stop the whole extraction.
                if (!outPath.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Caminho inválido no pacote.");
                // An entry with an empty Name is a folder entry such as "app/", so only the folder
                // is created.
                if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(outPath);
                else
                {
                    var parent = Path.GetDirectoryName(outPath);
                    if (parent != null) Directory.CreateDirectory(parent);
                    using (var input = entry.Open()) using (var output = File.Create(outPath)) input.CopyTo(output);
                    // Directory entries count in the divisor but do not advance i. With 4 file
                    // entries and no folder entries this reports 18, 37, 56 and 75.
                    progress((++i) * 75 / zip.Entries.Count);
                }
            }
        }
        // Runs after every entry is written, so a failed check still leaves the extracted files in
        // place for the caller to remove.
        Verify(target);
    }

    /// <summary>
    /// Each non-blank manifest line must be 64 hex characters, two spaces, then a path relative to
    /// target; any bad line, escaping path or digest mismatch throws an IOException. Files not
    /// named in the manifest are not checked.
    /// </summary>
    public static void Verify(string target)
    {
        foreach (var line in File.ReadAllLines(Path.Combine(target, "SHA256SUMS.txt")))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var split = line.IndexOf("  ", StringComparison.Ordinal);
            // A missing double space gives -1, and a longer or shorter digest moves the split, so
            // both fail this single check.
            if (split != 64) throw new IOException("Manifesto de integridade inválido.");
            var rel = line.Substring(split + 2).Replace('/', Path.DirectorySeparatorChar);
            var path = Path.GetFullPath(Path.Combine(target, rel));
            if (!path.StartsWith(Path.GetFullPath(target) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Caminho inválido no manifesto.");
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                // The digest is rendered as lowercase hex without dashes and compared ordinally
                // with the first 64 characters of the line.
                var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (actual != line.Substring(0, 64)) throw new IOException("Arquivo corrompido: " + Path.GetFileName(path));
            }
        }
    }

    /// <summary>
    /// Returns the backup folder path when an earlier install was replaced, otherwise null. The
    /// staging folder is deleted on any failure before the swap; after the swap, errors from
    /// shortcuts or the registry still propagate but the new install stays.
    /// </summary>
    public static string Install(string target, bool integrate, bool desktop, Action<int> progress)
    {
        // Trimming the trailing separator keeps the staging folder a sibling: "C:\x\IxneTro\"
        // becomes "C:\x\IxneTro" and the stage "C:\x\IxneTro.preparando-<32 hex>".
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        var stage = target + ".preparando-" + Guid.NewGuid().ToString("N");
        string backup = null;
        var swapped = false;
        try
        {
            Extract(stage, progress);
            var manifest = new List<string>();
            // The +1 skips the separator after the stage path. The list is written before old
            // files are carried over, so it holds only packaged files plus the list itself.
            foreach (var file in Directory.GetFiles(stage, "*", SearchOption.AllDirectories))
                manifest.Add(file.Substring(stage.Length + 1));
            manifest.Add(".installed-files.txt");
            File.WriteAllLines(Path.Combine(stage, ".installed-files.txt"), manifest);

            if (Directory.Exists(target))
            {
                // An existing folder is replaced only if it already holds IxneTro.exe and
                // app\index.html.
                if (!File.Exists(Path.Combine(target, "IxneTro.exe")) || !File.Exists(Path.Combine(target, "app", "index.html")))
                    throw new IOException("A pasta de destino já existe e não é uma instalação do IxneTro.");
                foreach (var oldFile in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
                {
                    var relative = oldFile.Substring(target.Length + 1);
                    var staged = Path.Combine(stage, relative);
                    // app\config.js from the old install overwrites the packaged copy; any other
                    // old file is copied only when the package lacks it.
                    if (relative.Equals(Path.Combine("app", "config.js"), StringComparison.OrdinalIgnoreCase) || !File.Exists(staged))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(staged));
                        File.Copy(oldFile, staged, true);
                    }
                }
                // Milliseconds in the name keep two backups taken within the same second from
                // colliding.
                backup = target + ".backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
                Directory.Move(target, backup);
            }
            // If the move fails and nothing took the target's place, the old install is renamed
            // back before the error is rethrown.
            try { Directory.Move(stage, target); swapped = true; }
            catch { if (backup != null && !Directory.Exists(target)) Directory.Move(backup, target); throw; }

            progress(85);
            if (integrate)
            {
                var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "IxneTro");
                Directory.CreateDirectory(programs);
                Shortcut(Path.Combine(programs, "IxneTro.lnk"), Path.Combine(target, "IxneTro.exe"), target);
                Shortcut(Path.Combine(programs, "Desinstalar IxneTro.lnk"), Path.Combine(target, "Desinstalar.exe"), target);
                if (desktop) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "IxneTro.lnk"), Path.Combine(target, "IxneTro.exe"), target);
                using (var key = Registry.CurrentUser.CreateSubKey(RegKey))
                {
                    key.SetValue("DisplayName", "IxneTro");
                    key.SetValue("DisplayVersion", "0.3.0");
                    key.SetValue("Publisher", "IxneTro");
                    key.SetValue("InstallLocation", target);
                    key.SetValue("DisplayIcon", Path.Combine(target, "IxneTro.exe"));
                    key.SetValue("UninstallString", "\"" + Path.Combine(target, "Desinstalar.exe") + "\"");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
            progress(100);
            return backup;
        }
        finally
        {
            // The prefix check limits the recursive delete to a folder this call named.
            if (!swapped && Directory.Exists(stage) && stage.StartsWith(target + ".preparando-", StringComparison.OrdinalIgnoreCase))
                Directory.Delete(stage, true);
        }
    }

    /// <summary>
    /// Creates a .lnk through the WScript.Shell COM object by late binding; the ",0" suffix on
    /// IconLocation selects the first icon in IxneTro.exe.
    /// </summary>
    private static void Shortcut(string file, string target, string directory)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        var shell = Activator.CreateInstance(shellType);
        var link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file });
        try
        {
            var type = link.GetType();
            type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
            type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { directory });
            type.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(directory, "IxneTro.exe") + ",0" });
            type.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        finally { Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
    }
}

/// <summary>
/// The Install button does double duty: it starts the install, and after success it launches the
/// app and closes. busy blocks closing while the worker runs.
/// </summary>
internal sealed class SetupWindow : Form
{
    private Button install, close;
    private Label status;
    private ProgressBar progress;
    private CheckBox desktop;
    private bool busy, done;

    public SetupWindow()
    {
        Text = "Instalar IxneTro";
        ClientSize = new Size(570, 430);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10F);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        var logo = new PictureBox { Bounds = new Rectangle(28, 26, 70, 70), SizeMode = PictureBoxSizeMode.Zoom };
        // Image.FromStream needs its stream open for the image's lifetime, so a Bitmap copy is
        // kept and both the stream and source image are disposed.
        using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Logo.png"))
        using (var source = Image.FromStream(resource))
            logo.Image = new Bitmap(source);
        Controls.Add(logo);
        Controls.Add(new Label { Text = "IxneTro", Font = new Font("Segoe UI", 25F, FontStyle.Bold), Bounds = new Rectangle(111, 25, 410, 45) });
        Controls.Add(new Label { Text = "Seu workspace. Pronto para criar.", ForeColor = Color.DimGray, Bounds = new Rectangle(114, 75, 420, 25) });
        Controls.Add(new Label { Text = "Instale o IxneTro 0.3.0 neste computador.\nEntre com sua conta para acessar seus projetos online.", Bounds = new Rectangle(30, 126, 510, 55) });
        Controls.Add(new Label { Text = "Local da instalação", Font = new Font("Segoe UI", 9F, FontStyle.Bold), Bounds = new Rectangle(30, 195, 510, 22) });
        Controls.Add(new TextBox { Text = InstallEngine.Target, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, Bounds = new Rectangle(30, 220, 510, 27) });
        desktop = new CheckBox { Text = "Criar atalho na área de trabalho", Checked = true, Bounds = new Rectangle(30, 265, 500, 25) };
        Controls.Add(desktop);
        status = new Label { Text = "Windows 10/11 · Microsoft Edge ou Google Chrome · Internet", Font = new Font("Segoe UI", 8.5F), ForeColor = Color.DimGray, Bounds = new Rectangle(30, 305, 510, 38) };
        Controls.Add(status);
        progress = new ProgressBar { Bounds = new Rectangle(30, 347, 510, 6) };
        Controls.Add(progress);
        close = new Button { Text = "Cancelar", Bounds = new Rectangle(300, 374, 110, 35) };
        close.Click += delegate { Close(); };
        Controls.Add(close);
        install = new Button { Text = "Instalar", Bounds = new Rectangle(422, 374, 118, 35), BackColor = Color.Black, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        install.Click += Install;
        Controls.Add(install);
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
    }

    /// <summary>
    /// progress is set through BeginInvoke because the callback runs on the Task.Run thread. On
    /// failure done stays false, so a second click retries the whole install; on success the
    /// checkbox stays disabled.
    /// </summary>
    private async void Install(object sender, EventArgs e)
    {
        if (done)
        {
            Process.Start(new ProcessStartInfo(Path.Combine(InstallEngine.Target, "IxneTro.exe")) { UseShellExecute = true });
            Close();
            return;
        }
        busy = true; install.Enabled = close.Enabled = desktop.Enabled = false;
        status.Text = "Preparando os arquivos e verificando a integridade...";
        try
        {
            // Read on the UI thread before Task.Run, since the worker must not touch the control.
            var createDesktop = desktop.Checked;
            string backup = await Task.Run(() => InstallEngine.Install(InstallEngine.Target, true, createDesktop, p =>
                BeginInvoke((Action)(() => progress.Value = p))));
            done = true;
            status.Text = "Instalação concluída. Abra o IxneTro e entre na sua conta.";
            install.Text = "Abrir IxneTro";
            close.Text = "Fechar";
            // backup is non-null only when an existing install was renamed aside.
            if (backup != null) status.Text += " A versão anterior foi guardada em backup.";
        }
        catch (Exception ex)
        {
            status.Text = "A instalação não foi concluída.";
            MessageBox.Show(ex.Message, "IxneTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            desktop.Enabled = true;
        }
        finally { busy = false; install.Enabled = close.Enabled = true; }
    }
}

internal static class Program
{
    /// <summary>
    /// WinForms and the WScript.Shell COM calls need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // "--render-preview <png>" lays the dialog out off-screen at -32000,-32000, draws it to a
        // bitmap and saves it, without running a message loop.
        if (args.Length == 2 && args[0] == "--render-preview")
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var form = new SetupWindow())
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-32000, -32000);
                form.ShowInTaskbar = false;
                form.Show();
                form.Update();
                using (var bitmap = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                    bitmap.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return 0;
        }
        // Headless modes: "--extract" only extracts and verifies, "--test-install" installs
        // without shortcuts or registry entries; failures write the exception to
        // "<path>.error.txt" and exit with 1.
        if (args.Length == 2 && (args[0] == "--test-install" || args[0] == "--extract"))
        {
            try
            {
                if (args[0] == "--extract") InstallEngine.Extract(args[1], delegate { });
                else InstallEngine.Install(args[1], false, false, delegate { });
                return 0;
            }
            catch (Exception ex) { File.WriteAllText(args[1] + ".error.txt", ex.ToString()); return 1; }
        }
        // With no recognised switch, including unmatched argument counts, the interactive dialog
        // runs.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupWindow());
        return 0;
    }
}
