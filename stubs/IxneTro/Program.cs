// Stand-in for the installed IxneTro app and its uninstaller, another program that is not in this
// repository. The setup build packs this exe twice, as IxneTro.exe and as Desinstalar.exe; run, it
// only shows which file it is and the folder it runs from.
using System;
using System.IO;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        MessageBox.Show(Path.GetFileName(Application.ExecutablePath) + "\n" + Path.GetDirectoryName(Application.ExecutablePath), "IxneTro");
    }
}
