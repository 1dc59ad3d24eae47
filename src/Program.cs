using System;
using System.Windows.Forms;

namespace TalveTix
{
    static class Program
    {
        /// <summary>
        /// Hands the install step what the earlier setup pages would: the module name, and
        /// "APOnly" as the second argument for an AP-only install.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            DlgCustomInstallation DlgCustomInstallation1 = new DlgCustomInstallation();
            if (args.Length > 0)
                DlgCustomInstallation1.sSelectModuleName = args[0];
            DlgCustomInstallation1.bOnlyAPInstall = args.Length > 1 && args[1] == "APOnly";
            Application.Run(DlgCustomInstallation1);
        }
    }
}
