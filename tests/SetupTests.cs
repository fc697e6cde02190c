using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

public class SetupTests
{
    private static readonly string[] PayloadFiles = { "IxneTro.exe", "Desinstalar.exe", "app/index.html", "app/config.js", "SHA256SUMS.txt" };

    private static string NewDir() => Path.Combine(Path.GetTempPath(), "ixnetro-" + Guid.NewGuid().ToString("N"), "IxneTro");

    // Runs the built setup exe as a user would: under Mono here.
    private static int Run(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxneTroSetup.exe");
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false }))
        {
            Assert.True(process.WaitForExit(120000));
            return process.ExitCode;
        }
    }

    private static string[] Relative(string dir) =>
        Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1).Replace('\\', '/')).OrderBy(f => f).ToArray();

    [Fact]
    public void RenderPreviewWritesTheWindow()
    {
        var file = NewDir() + ".png";
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        Assert.Equal(0, Run("--render-preview", file));
        using (var image = Image.FromFile(file))
            Assert.True(image.Width >= 570 && image.Height >= 430);
    }

    [Fact]
    public void ExtractUnpacksAndChecksThePayload()
    {
        var dir = NewDir();
        Assert.Equal(0, Run("--extract", dir));
        Assert.Equal(PayloadFiles.OrderBy(f => f), Relative(dir));
    }

    [Fact]
    public void TestInstallListsEveryFileAndLeavesNoStage()
    {
        var dir = NewDir();
        Assert.Equal(0, Run("--test-install", dir));
        var listed = File.ReadAllLines(Path.Combine(dir, ".installed-files.txt")).Select(l => l.Replace('\\', '/')).OrderBy(f => f);
        Assert.Equal(Relative(dir), listed);
        Assert.Contains(".installed-files.txt", listed);
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(dir), "*.preparando-*"));
    }

    [Fact]
    public void TestInstallRefusesAFolderThatIsNoInstall()
    {
        var dir = NewDir();
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "mine");
        Assert.Equal(1, Run("--test-install", dir));
        Assert.Contains("não é uma instalação do IxneTro", File.ReadAllText(dir + ".error.txt"));
        Assert.Equal(new[] { "notes.txt" }, Relative(dir));
        Assert.Equal(new[] { dir, dir + ".error.txt" }, Directory.GetFileSystemEntries(Path.GetDirectoryName(dir)).OrderBy(f => f));
    }

    [Fact]
    public void VerifyRejectsABrokenPayload()
    {
        var dir = NewDir();
        InstallEngine.Extract(dir, delegate { });
        var sums = Path.Combine(dir, "SHA256SUMS.txt");
        var lines = File.ReadAllLines(sums);
        void Rejects(string message)
        {
            Assert.Contains(message, Assert.ThrowsAny<IOException>(() => InstallEngine.Verify(dir)).Message);
            File.WriteAllLines(sums, lines);
        }

        File.AppendAllText(Path.Combine(dir, "app", "index.html"), " ");
        Rejects("Arquivo corrompido: index.html");
        InstallEngine.Extract(dir, delegate { });

        File.WriteAllLines(sums, new[] { lines[0].Remove(64, 1) });
        Rejects("Manifesto de integridade inválido.");

        File.WriteAllLines(sums, new[] { lines[0].Substring(0, 66) + "../" + lines[0].Substring(66) });
        Rejects("Caminho inválido no manifesto.");

        File.Delete(sums);
        Assert.Throws<FileNotFoundException>(() => InstallEngine.Verify(dir));
    }

    [Fact]
    public void UpgradeKeepsTheUsersFilesAndMakesABackup()
    {
        var dir = NewDir();
        Assert.Null(InstallEngine.Install(dir, false, false, delegate { }));
        File.WriteAllText(Path.Combine(dir, "app", "config.js"), "window.config = { mine: true };");
        File.WriteAllText(Path.Combine(dir, "app", "notes.txt"), "notes");

        var backup = InstallEngine.Install(dir, false, false, delegate { });

        Assert.StartsWith(dir + ".backup-", backup);
        Assert.Equal("notes", File.ReadAllText(Path.Combine(backup, "app", "notes.txt")));
        Assert.Equal("window.config = { mine: true };", File.ReadAllText(Path.Combine(dir, "app", "config.js")));
        Assert.Equal("notes", File.ReadAllText(Path.Combine(dir, "app", "notes.txt")));
        Assert.DoesNotContain(File.ReadAllLines(Path.Combine(dir, ".installed-files.txt")), l => l.EndsWith("notes.txt"));
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(dir), "*.preparando-*"));
    }
}
