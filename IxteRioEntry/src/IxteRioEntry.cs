/*
 * Checks that StartGame.exe and Main.exe sit in the program's base directory, then starts
 * StartGame.exe through the shell with that directory as its working directory and exits. With the
 * single argument --validate-entry it only runs the check, returning 0 when both files exist and 1
 * otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class IxteRioEntry {
    [STAThread]
    static int Main(string[] args) {
        bool validateOnly = args.Length == 1 && args[0] == "--validate-entry";

        try {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string starter = Path.Combine(root, "StartGame.exe");
            string game = Path.Combine(root, "Main.exe");
            if (!File.Exists(starter) || !File.Exists(game)) {
                throw new IOException("Extraia o cliente completo antes de abrir o IXTERIO.");
            }

            if (validateOnly) return 0;

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = starter;
            psi.WorkingDirectory = root;
            psi.UseShellExecute = true;
            Process.Start(psi);
            return 0;
        } catch (Exception) {
            // In validation mode no dialog is shown, so the caller receives only the exit code 1.
            if (!validateOnly) {
                MessageBox.Show("Nao foi possivel iniciar. Abra o launcher IXTERIO e use Reparar.",
                    "IXTERIO", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return 1;
        }
    }
}
