using System;
using System.Windows.Forms;

namespace VelroRen.Launcher
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Both calls must run before any control exists, so they come before MainForm is
            // built.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            MainForm form;
            // A missing or invalid configuration file throws from the constructor. The launcher
            // then shows the error and quits.
            try
            {
                form = new MainForm(Application.StartupPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Launcherul nu poate porni.\n\n" + ex.Message, "VelroRen Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Application.Run(form);
        }
    }
}
