/*
 * A progress dialog that installs printer and scanner drivers by running setup programs silently,
 * based on INI files the earlier setup pages left in the temp folder. The constructor reads the
 * model and connection choices and settles the port type: Network, a detected Driver device, or
 * File. It then starts a BackgroundWorker, which installs printers, then scanners, then the WIA
 * network scanner. It reports progress percentages along the way. When the worker finishes, the
 * completion handler opens DlgFinished and hides this form. The port type and port buffers are
 * written in the constructor and read on the worker thread, so detection must finish before the
 * work starts.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Reflection;
using System.Drawing;

namespace TalveTix
{
    /// <summary>
    /// Uninstalls and reinstalls driver packages with external setup programs, blocking on each
    /// one. It needs a model selection in drivers.ini and a CustomSelect.ini in the user's temp
    /// folder, plus SetupSetting.ini beside the executable.
    /// </summary>
    public class DlgCustomInstallation : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label DlgCustomInstallation_label_Top;
        private System.ComponentModel.BackgroundWorker backgroundWorker_InstallProgress;
        internal System.Windows.Forms.ProgressBar DlgCustomInstallation_progressBar;

        /// <summary>
        /// Set once the install pass inside DoWork has run, so a later run of the worker with
        /// argument 1 only plays the closing progress steps.
        /// </summary>
        private bool bRunOnce = false;
        /// <summary>
        /// Shared by every instance; strings resolve against the thread's UI culture at the moment
        /// GetString is called.
        /// </summary>
        private static ResourceManager SysLanguageRM = new ResourceManager("TalveTix.Resourcees.localize", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Copies the culture that is current when the form is created; SetUILanguage later applies
        /// it to both the culture and the UI culture.
        /// </summary>
        private CultureInfo SysLanguageCI = new CultureInfo(Thread.CurrentThread.CurrentCulture.Name);
        /// <summary>
        /// Prompt text for the device-not-connected question, loaded in SetUILanguage before
        /// Installation can show it.
        /// </summary>
        private string sDeviceConnetedInfor;
        /// <summary>
        /// Full path of CustomSelect.ini in the user temp folder, set in Installation and read by
        /// both scanner installers.
        /// </summary>
        private string sIniFilePath;
        /// <summary>
        /// One of "Driver", "File" or "Network"; it picks the port argument passed to each
        /// installer.
        /// </summary>
        private string sPortType;
        /// <summary>
        /// Filled from [NetworkPort] IP_Host; any non-empty value makes the port type Network.
        /// </summary>
        private StringBuilder sIP_Host = new StringBuilder(500);
        /// <summary>
        /// Filled from [NetworkPort] PortName. In Driver mode it can start empty and then get the
        /// port of the first installed printer appended.
        /// </summary>
        private StringBuilder sPortName = new StringBuilder(500);
        private string sIniSectionModel;
        private string sIniKeyModel;
        private string sIniFilePathModel;
        /// <summary>
        /// Model number from [DriverSelect] Model; its text is appended to "Printer" to build
        /// section names in SetupSetting.ini.
        /// </summary>
        private StringBuilder sIniValueModel = new StringBuilder(500);
        private string sIniSectionModelCount;
        private string sIniKeyModelCount;
        private StringBuilder sInimModelCountValue = new StringBuilder(500);

        /// <summary>
        /// Level-2 printer info layout filled by GetPrinterW. The printer and port names are kept
        /// as raw pointers so GetPrinterPort can read the port as a Unicode string itself.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PRINTER_INFO_2
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pServerName;
            public IntPtr pPrinterName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pShareName;
            public IntPtr pPortName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDriverName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pComment;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pLocation;
            public IntPtr pDevMode;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pSepFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDatatype;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        };

        public DlgConnectDevice DlgConnectDeviceWirelessNetwork;
        public DlgSelectComponents DlgSelectComponents1;
        public DlgConnectDevice DlgConnectDeviceConnectDevice;
        public string sSelectModuleType;
        public string sSelectModuleName;
        public bool bOnlyAPInstall = false;

        /// <summary>
        /// 修改or新增數值時使用的API,將更改值寫入ini檔內
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key,
            string val, string filePath);

        /// <summary>
        /// 讀取時使用的API,讀取出ini檔的值
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key,
            string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// 讀取時使用的API,讀取出ini檔的值
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileInt(string section, string key,
            int def, string filePath);

        /// <summary>
        /// Opens a spooler handle for a printer by name; GetPrinterPort always pairs it with
        /// ClosePrinter.
        /// </summary>
        [DllImport("winspool.drv")]
        static extern Int32 OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv")]
        static extern Int32 ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Called twice in GetPrinterPort: once with no buffer to learn the size, then with a
        /// buffer of that size.
        /// </summary>
        [DllImport("winspool.drv")]
        public static extern bool GetPrinterW(IntPtr hPrinter, Int32 dwLevel, IntPtr pPrinter, Int32 dwBuf, out Int32 dwNeeded);

        /// <summary>
        /// InitializeComponent must run first because it creates the worker and wires its handlers
        /// before Installation calls RunWorkerAsync. SetUILanguage must run before Installation so
        /// the prompt text is loaded. Detection, with any message boxes, happens here before the
        /// form is shown.
        /// </summary>
        public DlgCustomInstallation()
        {
            this.InitializeComponent();
            SetUILanguage();
            Installation();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DlgCustomInstallation));
            this.DlgCustomInstallation_label_Top = new System.Windows.Forms.Label();
            this.DlgCustomInstallation_progressBar = new System.Windows.Forms.ProgressBar();
            this.backgroundWorker_InstallProgress = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // DlgCustomInstallation_label_Top
            // 
            this.DlgCustomInstallation_label_Top.AutoSize = true;
            this.DlgCustomInstallation_label_Top.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DlgCustomInstallation_label_Top.Location = new System.Drawing.Point(14, 11);
            this.DlgCustomInstallation_label_Top.Name = "DlgCustomInstallation_label_Top";
            this.DlgCustomInstallation_label_Top.Size = new System.Drawing.Size(140, 14);
            this.DlgCustomInstallation_label_Top.TabIndex = 2;
            this.DlgCustomInstallation_label_Top.Text = SysLanguageRM.GetString("Str_Installation_In_Progress");
            // 
            // DlgCustomInstallation_progressBar
            // 
            this.DlgCustomInstallation_progressBar.Location = new System.Drawing.Point(14, 39);
            this.DlgCustomInstallation_progressBar.Name = "DlgCustomInstallation_progressBar";
            this.DlgCustomInstallation_progressBar.Size = new System.Drawing.Size(343, 29);
            this.DlgCustomInstallation_progressBar.TabIndex = 3;
            // 
            // backgroundWorker_InstallProgress
            // 
            this.backgroundWorker_InstallProgress.WorkerReportsProgress = true;
            this.backgroundWorker_InstallProgress.WorkerSupportsCancellation = true;
            this.backgroundWorker_InstallProgress.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_InstallProgress_DoWork);
            this.backgroundWorker_InstallProgress.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_InstallProgress_RunWorkerCompleted);
            this.backgroundWorker_InstallProgress.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker_InstallProgress_ProgressChanged);
            // 
            // DlgCustomInstallation
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(371, 108);
            this.ControlBox = false;
            this.Controls.Add(this.DlgCustomInstallation_progressBar);
            this.Controls.Add(this.DlgCustomInstallation_label_Top);
            this.Font = new System.Drawing.Font("Times New Roman", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DlgCustomInstallation";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = SysLanguageRM.GetString("Str_Installation_In_Progress");
            this.Load += new System.EventHandler(this.DlgCustomInstallation_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Removes every double quote so the value can sit inside the quoted "port:..." argument; a
        /// value read as "PORT1" with quotes becomes PORT1.
        /// </summary>
        private static string StripQuotes(StringBuilder value)
        {
            return value.ToString().Replace("\"", "");
        }

        /// <summary>
        /// Reads the chosen scanner number from [CustomSelect] ScannerDriver in CustomSelect.ini.
        /// It then looks up section "Scanner" + that number in SetupSetting.ini, removes an
        /// existing install if its folder is found, and runs the installer. For ScannerDriver=2 the
        /// section is Scanner2. If the key is empty, nothing is run.
        /// </summary>
        private void InstallScanner()
        {
            StringBuilder szValue_Scanner = new StringBuilder(500);
            StringBuilder szValue_Folder = new StringBuilder(500);
            StringBuilder szValue_Setup = new StringBuilder(500);
            string IniSection;
            string IniKey;
            Process pExe_1 = new Process();
            string sTempFilePath;
            StringBuilder szValue_Uninst = new StringBuilder(500);

            // Setup programs and uninstall files are taken from a subfolder of the Windows Temp
            // directory; logs go to the user temp folder.
            sTempFilePath = Environment.GetEnvironmentVariable("windir") + @"\Temp\WelnoroTemp\";
            string sFilePath = Application.StartupPath + "\\SetupSetting.ini";

            IniSection = "CustomSelect";
            IniKey = "ScannerDriver";
            GetPrivateProfileString(IniSection, IniKey, "", szValue_Scanner, 500, this.sIniFilePath);

            if (szValue_Scanner.ToString() != "")
            {
                // Network mode uses the keys ending in Network, looks for the install folder under
                // the Windows directory, and adds the IP host as the port.
                if (sPortType == "Network")
                {
                    GetPrivateProfileString("Scanner" + szValue_Scanner.ToString(), "InstallFolderNetwork", "", szValue_Folder, 500, sFilePath);
                    GetPrivateProfileString("Scanner" + szValue_Scanner.ToString(), "InstallerNetwork", "", szValue_Setup, 500, sFilePath);
                    GetPrivateProfileString("Scanner" + szValue_Scanner.ToString(), "UninstallNetwork", "", szValue_Uninst, 500, sFilePath);
                    string sPath_X32 = Environment.GetEnvironmentVariable("windir") + szValue_Folder.ToString();
                    string sPath_X64 = Environment.GetEnvironmentVariable("windir") + szValue_Folder.ToString();

                    // An existing folder means an earlier install; the installer is run with
                    // /removeonly and the uninstall file first. Progress 85 is reported only if
                    // that run started without throwing.
                    if (Directory.Exists(sPath_X32) || Directory.Exists(sPath_X64))
                    {
                        pExe_1.StartInfo.FileName = sTempFilePath + szValue_Setup;
                        pExe_1.StartInfo.Arguments = "-s /removeonly -f1\"" + sTempFilePath + szValue_Uninst + "\"" + " -f2\"" + System.IO.Path.GetTempPath() + szValue_Uninst + ".log\"";
                        try
                        {
                            pExe_1.Start();
                            pExe_1.WaitForExit();
                            backgroundWorker_InstallProgress.ReportProgress(85);
                        }
                        catch (Exception ee)
                        {
                            MessageBox.Show(pExe_1.StartInfo.FileName, ee.Message);
                        }
                    }

                    // The same Process object is reused with new StartInfo for the install run
                    // once any removal run has exited.
                    pExe_1.StartInfo.FileName = sTempFilePath + szValue_Setup;
                    pExe_1.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + szValue_Setup + ".log\""
                                                             + " /z" + "\"" + "port:" + StripQuotes(sIP_Host) + "\"";
                }
                else
                {
                    GetPrivateProfileString("Scanner" + szValue_Scanner.ToString(), "InstallFolder", "", szValue_Folder, 500, sFilePath);
                    GetPrivateProfileString("Scanner" + szValue_Scanner.ToString(), "Installer", "", szValue_Setup, 500, sFilePath);
                    GetPrivateProfileString("Scanner" + szValue_Scanner.ToString(), "Uninstall", "", szValue_Uninst, 500, sFilePath);
                    // Local mode checks both the Program Files folder and the same path with "
                    // (x86)" appended, so either layout counts as installed.
                    string sPath_X32 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + szValue_Folder.ToString();
                    string sPath_X64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + " (x86)" + szValue_Folder.ToString();

                    if (Directory.Exists(sPath_X32) || Directory.Exists(sPath_X64))
                    {
                        pExe_1.StartInfo.FileName = sTempFilePath + szValue_Setup;
                        pExe_1.StartInfo.Arguments = "-s /removeonly -f1\"" + sTempFilePath + szValue_Uninst + "\"" + " -f2\"" + System.IO.Path.GetTempPath() + szValue_Uninst + ".log\"";
                        try
                        {
                            pExe_1.Start();
                            pExe_1.WaitForExit();
                            backgroundWorker_InstallProgress.ReportProgress(85);
                        }
                        catch (Exception ee)
                        {
                            MessageBox.Show(pExe_1.StartInfo.FileName, ee.Message);
                        }
                    }

                    pExe_1.StartInfo.FileName = sTempFilePath + szValue_Setup;
                    pExe_1.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + szValue_Setup + ".log\"";
                }
                // Shared install step for both branches; a start failure shows the file name as
                // the message and the exception text as the title.
                try
                {
                    pExe_1.Start();
                    pExe_1.WaitForExit();
                }
                catch (Exception ee)
                {
                    MessageBox.Show(pExe_1.StartInfo.FileName, ee.Message);
                }
            }
            pExe_1.Dispose();
        }

        /// <summary>
        /// 2019/9/2
        /// 安裝WIANetowrk掃描程式
        /// </summary>
        private void InstallWIANetworkScanner()
        {
            // Runs only when the port type is Network; it follows InstallScanner's
            // remove-then-install steps with the keys ending in WIANetwork in the same Scanner
            // section.
            StringBuilder szValue_Scanner = new StringBuilder(500);
            StringBuilder szValue_Folder = new StringBuilder(500);
            StringBuilder szValue_Setup = new StringBuilder(500);
            string IniSection;
            string IniKey;
            Process pExe_1 = new Process();
            string sTempFilePath;
            StringBuilder szValue_Uninst = new StringBuilder(500);

            sTempFilePath = Environment.GetEnvironmentVariable("windir") + @"\Temp\WelnoroTemp\";
            string sFilePath = Application.StartupPath + "\\SetupSetting.ini";

            IniSection = "CustomSelect";
            IniKey = "ScannerDriver";
            GetPrivateProfileString(IniSection, IniKey, "", szValue_Scanner, 500, this.sIniFilePath);

            if (szValue_Scanner.ToString() != "")
            {
                if (sPortType == "Network")
                {
                    GetPrivateProfileString("Scanner" + szValue_Scanner.ToString(), "InstallFolderWIANetwork", "", szValue_Folder, 500, sFilePath);
                    GetPrivateProfileString("Scanner" + szValue_Scanner.ToString(), "InstallerWIANetwork", "", szValue_Setup, 500, sFilePath);
                    GetPrivateProfileString("Scanner" + szValue_Scanner.ToString(), "UninstallWIANetwork", "", szValue_Uninst, 500, sFilePath);
                    // Unlike InstallScanner's network branch, these folder checks look under
                    // Program Files and Program Files (x86).
                    string sPath_X32 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + szValue_Folder.ToString();
                    string sPath_X64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + " (x86)" + szValue_Folder.ToString();

                    if (Directory.Exists(sPath_X32) || Directory.Exists(sPath_X64))
                    {
                        pExe_1.StartInfo.FileName = sTempFilePath + szValue_Setup;
                        pExe_1.StartInfo.Arguments = "-s /removeonly -f1\"" + sTempFilePath + szValue_Uninst + "\"" + " -f2\"" + System.IO.Path.GetTempPath() + szValue_Uninst + ".log\"";
                        try
                        {
                            pExe_1.Start();
                            pExe_1.WaitForExit();
                            backgroundWorker_InstallProgress.ReportProgress(85);
                        }
                        catch (Exception ee)
                        {
                            MessageBox.Show(pExe_1.StartInfo.FileName, ee.Message);
                        }
                    }

                    pExe_1.StartInfo.FileName = sTempFilePath + szValue_Setup;
                    // The IP host is passed as the port for the WIA install, with its quotes
                    // stripped.
                    pExe_1.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + szValue_Setup + ".log\""
                                                             + " /z" + "\"" + "port:" + StripQuotes(sIP_Host) + "\"";

                    try
                    {
                        pExe_1.Start();
                        pExe_1.WaitForExit();
                    }
                    catch (Exception ee)
                    {
                        MessageBox.Show(pExe_1.StartInfo.FileName, ee.Message);
                    }
                }
            }
            pExe_1.Dispose();
        }

        /// <summary>
        /// Returns the port name of an installed printer, or an empty string when the size query
        /// reports zero bytes or the second GetPrinterW call fails.
        /// </summary>
        private string GetPrinterPort(string PrinterName)
        {
            IntPtr hPrinter;
            OpenPrinter(PrinterName, out hPrinter, IntPtr.Zero);
            Int32 dwNeeded = 0;
            string stringOut = "";
            bool success;
            // Do first with null and 0 to get the actual size of memory structure required.
            success = GetPrinterW(hPrinter, 2, IntPtr.Zero, 0, out dwNeeded);
            // The first call fails by design and only fills dwNeeded; a positive size means there
            // is a structure to fetch.
            if (dwNeeded > 0)
            {
                // Allocate memory
                IntPtr intPrinter = Marshal.AllocHGlobal(dwNeeded);
                // The same dwNeeded variable is passed back as the buffer size and receives the
                // size again.
                success = GetPrinterW(hPrinter, 2, intPrinter, dwNeeded, out dwNeeded);
                // If not success then was an error calling the API
                if (success)
                {
                    // Call succeeded, read the port name
                    PRINTER_INFO_2 printerStructure = (PRINTER_INFO_2)Marshal.PtrToStructure(intPrinter, typeof(PRINTER_INFO_2));
                    // PtrToStringUni matches the wide-character GetPrinterW entry point.
                    stringOut = Marshal.PtrToStringUni(printerStructure.pPortName);
                }
                // Free allocated memory
                Marshal.FreeHGlobal(intPrinter);
            }
            // Close the spooler handle
            ClosePrinter(hPrinter);
            return stringOut;
        }

        /// <summary>
        /// Installs each printer chosen in drivers.ini. [PrinterCount] Count sets the loop bound,
        /// and Selection1..SelectionN name key prefixes in section "Printer" + model of
        /// SetupSetting.ini. For Model=3 and Selection1=PCL, it reads PCL, PCLInstallFolder,
        /// PCLInstaller and PCLUnInstall from [Printer3]. A selection with no install folder is
        /// skipped.
        /// </summary>
        private void InstallPrinters(string inipath)
        {
            string sTempFilePath;
            Process pPrinterSetup = new Process();

            sTempFilePath = Environment.GetEnvironmentVariable("windir") + @"\Temp\WelnoroTemp\";
            string sPath_X32 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\WelnoRo\PrinterDriver";
            string sPath_X64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @" (x86)\WelnoRo\PrinterDriver";
            string sFilePath = Application.StartupPath + "\\SetupSetting.ini";

            int iPrinterCount;
            int i;
            StringBuilder szInstallFolder = new StringBuilder(500);
            StringBuilder szInstaller = new StringBuilder(500);
            StringBuilder szPrinterSelect = new StringBuilder(500);
            StringBuilder szUninst = new StringBuilder(500);
            StringBuilder szPrinterName = new StringBuilder(500);

            sIniSectionModel = "DriverSelect";
            sIniKeyModel = "Model";
            sIniFilePathModel = System.IO.Path.GetTempPath() + "drivers.ini";
            // Model falls back to "1" here, unlike in Installation, where a missing key leaves it
            // empty.
            GetPrivateProfileString(sIniSectionModel, sIniKeyModel, "1", sIniValueModel, 500, sIniFilePathModel);

            iPrinterCount = GetPrivateProfileInt("PrinterCount", "Count", 0, sIniFilePathModel);
            // With Count missing or 0, the loop does not run; a blank Selection entry is skipped
            // without ending the loop.
            for (i = 1; i <= iPrinterCount; i++)
            {
                GetPrivateProfileString(sIniSectionModel, "Selection" + i.ToString(), "", szPrinterSelect, 500, sIniFilePathModel);
                if (szPrinterSelect.ToString() != "")
                {
                    GetPrivateProfileString("Printer" + sIniValueModel.ToString(), szPrinterSelect.ToString(), "", szPrinterName, 500, sFilePath);
                    GetPrivateProfileString("Printer" + sIniValueModel.ToString(), szPrinterSelect.ToString() + "InstallFolder", "", szInstallFolder, 500, sFilePath);
                    GetPrivateProfileString("Printer" + sIniValueModel.ToString(), szPrinterSelect.ToString() + "Installer", "", szInstaller, 500, sFilePath);
                    GetPrivateProfileString("Printer" + sIniValueModel.ToString(), szPrinterSelect.ToString() + "UnInstall", "", szUninst, 500, sFilePath);
                    if (szInstallFolder.ToString() != "")
                    {
                        sPath_X32 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                                        + szInstallFolder.ToString();
                        sPath_X64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                                        + " (x86)" + szInstallFolder.ToString();

                        pPrinterSetup.StartInfo.FileName = sTempFilePath + szInstaller;
                        // A found folder triggers the removal run first; progress 65 is reported
                        // only after that removal run.
                        if (Directory.Exists(sPath_X32) || Directory.Exists(sPath_X64))
                        {
                            pPrinterSetup.StartInfo.Arguments = "-s /removeonly -f1\"" + sTempFilePath + szUninst + "\""
                                                                    + " -f2\"" + System.IO.Path.GetTempPath() + szUninst + ".log\"";
                            try
                            {
                                pPrinterSetup.Start();
                                pPrinterSetup.WaitForExit();
                                backgroundWorker_InstallProgress.ReportProgress(65);
                            }
                            catch (Exception ee)
                            {

                                MessageBox.Show(pPrinterSetup.StartInfo.FileName, ee.Message);
                            }
                        }
                        try
                        {
                            pPrinterSetup.StartInfo.FileName = sTempFilePath + szInstaller;
                            // The port argument depends on the port type: Driver passes the known
                            // port or the word Driver, Network passes the port name, and File
                            // passes no /z argument. Any other value leaves the Arguments from the
                            // removal run or from the previous printer in place.
                            switch (sPortType)
                            {
                                case "Driver":
                                    if(sPortName.ToString() == "")
                                    {
                                        pPrinterSetup.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + szInstaller + ".log\""
                                                                        + " /z" + "\"" + "Driver" + "\"";
                                    }
                                    else
                                    {
                                        pPrinterSetup.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + szInstaller + ".log\""
                                                                        + " /z" + "\"" + "port:" + StripQuotes(sPortName) + "\"";
                                    }
                                    break;
                                case "File":
                                    pPrinterSetup.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + szInstaller + ".log\"";
                                    break;
                                case "Network":
                                    pPrinterSetup.StartInfo.Arguments = "-s -f2\"" + System.IO.Path.GetTempPath() + szInstaller + ".log\""
                                                                        + " /z" + "\"" + "port:" + StripQuotes(sPortName) + "\"";
                                    break;
                                default:
                                    break;
                            }
                            pPrinterSetup.Start();
                            pPrinterSetup.WaitForExit();
                            // After the first Driver-mode install with no port, the new printer's
                            // port is read by its display name and stored. Every later printer in
                            // the loop then gets "port:" plus that value.
                            if(sPortType == "Driver" && sPortName.ToString() == "")
                            {
                                sPortName.Append(GetPrinterPort(szPrinterName.ToString()));
                            }
                        }
                        catch (Exception ee)
                        {
                            MessageBox.Show(pPrinterSetup.StartInfo.FileName, ee.Message);
                        }
                    }
                }
            }
            pPrinterSetup.Dispose();
        }

        /// <summary>
        /// Applies the captured culture to this thread and loads the prompt text; any failure is
        /// shown and the form continues with the prompt unset.
        /// </summary>
        private void SetUILanguage()
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = this.SysLanguageCI;
                Thread.CurrentThread.CurrentUICulture = this.SysLanguageCI;
                sDeviceConnetedInfor = SysLanguageRM.GetString("MessageBoxString_DeviceIsNotConnected");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Settles the port type, then starts the install. A non-empty IP_Host gives Network.
        /// Otherwise, unless APOnly is "true", usbprts.exe is run with the MDL value of the model's
        /// Printer section, or "unknown" when the key is missing. A missing executable gives File.
        /// With APOnly "true" and no IP host, the type stays Driver.
        /// </summary>
        private void Installation()
        {
            string IniSection;
            string IniKey;
            StringBuilder szValue_Ap = new StringBuilder(500);
            Process AP_USBPRTS = new Process();
            StringBuilder szValue_ModelName = new StringBuilder(500);
            StringBuilder szValue_MDL = new StringBuilder(500);

            sIniSectionModel = "DriverSelect";
            sIniKeyModel = "Model";
            sIniFilePathModel = System.IO.Path.GetTempPath() + "drivers.ini";
            GetPrivateProfileString(sIniSectionModel, sIniKeyModel, "", sIniValueModel, 500, sIniFilePathModel);
            sIniSectionModelCount = "PrinterCount";
            sIniKeyModelCount = "Count";
            sIniFilePathModel = System.IO.Path.GetTempPath() + "drivers.ini";
            GetPrivateProfileString(sIniSectionModelCount, sIniKeyModelCount, "", sInimModelCountValue, 500, sIniFilePathModel);
            sPortType = "Driver";
            // CustomSelect.ini supplies APOnly, the network port and the scanner choice. The
            // worker starts only if this file exists, so without it DlgFinished is never opened.
            this.sIniFilePath = System.IO.Path.GetTempPath() + "CustomSelect.ini";
            AP_USBPRTS.StartInfo.FileName = Application.StartupPath + "\\AP\\usbprts.exe";
            GetPrivateProfileString("Printer" + sIniValueModel, "MDL", "unknown", szValue_MDL, 500, Application.StartupPath + "\\SetupSetting.ini");
            GetPrivateProfileString("ModelName", "Printer" + sIniValueModel, "", szValue_ModelName, 500, Application.StartupPath + "\\SetupSetting.ini");
            AP_USBPRTS.StartInfo.Arguments = "\"" + szValue_MDL.ToString() + "\"";
       

            IniSection = "CustomSelect";
            IniKey = "APOnly";
            GetPrivateProfileString(IniSection, IniKey, "", szValue_Ap, 500, this.sIniFilePath);
            GetPrivateProfileString("NetworkPort", "PortName", "", sPortName, 500, this.sIniFilePath);
            GetPrivateProfileString("NetworkPort", "IP_Host", "", sIP_Host, 500, this.sIniFilePath);
            if (sIP_Host.ToString() != "")
            {
                sPortType = "Network";
            }
            else if (szValue_Ap.ToString() != "true")
            {
                if (!File.Exists(AP_USBPRTS.StartInfo.FileName))
                {                      
                    sPortType = "File";
                }
                else
                {
                    AP_USBPRTS.Start();
                    AP_USBPRTS.WaitForExit();
                    // Exit code 1 accepts Driver. Any other code asks the user: Yes runs the check
                    // again, No falls back to File. For codes 0 then 1 with Yes, the loop ends on
                    // the second run as Driver.
                    while (AP_USBPRTS.ExitCode != 1)
                    {
                        if (MessageBox.Show(sDeviceConnetedInfor, this.Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                                AP_USBPRTS.Start();
                                AP_USBPRTS.WaitForExit();
                            if (AP_USBPRTS.ExitCode == 1)
                            {
                                sPortType = "Driver";
                                break;
                            }
                            else
                                continue;
                        }
                        else
                        {
                            sPortType = "File";
                            break;
                        }
                    }
                }
            }
            AP_USBPRTS.Dispose();

            if (System.IO.File.Exists(sIniFilePath))
            {
                // The argument 1 is what DoWork compares, as text, to decide whether to run the
                // install pass.
                backgroundWorker_InstallProgress.RunWorkerAsync(1);
            }
        }

        #region *** Custom Components *** **************************************************************
        /// <summary>
        /// Runs on a pool thread. The install pass ramps 5 to 25 in half-second steps, jumps to 30,
        /// 40 and 50, and installs printers (65 if a removal ran). It then reports 70, installs
        /// scanners (85 if a removal ran), reports 80 and runs the WIA scanner. Every run ends with
        /// 90, 95 and 96 to 100.
        /// </summary>
        private void backgroundWorker_InstallProgress_DoWork(object sender, DoWorkEventArgs e)
        {
            string sIniFilePathM = System.IO.Path.GetTempPath() + "drivers.ini";

            // Cancellation is only checked inside the two delay loops, not during the installers.
            if (e.Argument.ToString() == "1" && !bRunOnce)
            {
                for (int i = 1; i <= 5; i++)
                {
                    if ((this.backgroundWorker_InstallProgress.CancellationPending == true))
                    {
                        e.Cancel = true;
                        break;
                    }
                    else
                    {
                        // Perform a time consuming operation and report progress.
                        System.Threading.Thread.Sleep(500);
                        backgroundWorker_InstallProgress.ReportProgress(i * 5);
                    }
                }

                backgroundWorker_InstallProgress.ReportProgress(30);
                backgroundWorker_InstallProgress.ReportProgress(40);
                backgroundWorker_InstallProgress.ReportProgress(50);
                InstallPrinters(sIniFilePathM);
                backgroundWorker_InstallProgress.ReportProgress(70);
                InstallScanner();
                backgroundWorker_InstallProgress.ReportProgress(80);
                InstallWIANetworkScanner();
                bRunOnce = true;
            }

            // These closing steps run even when the install pass was skipped or cancelled.
            backgroundWorker_InstallProgress.ReportProgress(90);
            backgroundWorker_InstallProgress.ReportProgress(95);

            for (int j = 0; j < 5; j++)
            {
                if ((this.backgroundWorker_InstallProgress.CancellationPending == true))
                {
                    e.Cancel = true;
                    break;
                }
                else
                {
                    // Perform a time consuming operation and report progress.
                    System.Threading.Thread.Sleep(500);
                    // The values 96 to 100 stay within the progress bar's default range of 0 to
                    // 100.
                    backgroundWorker_InstallProgress.ReportProgress(96 + j);
                }
            }
        }

        /// <summary>
        /// BackgroundWorker raises this through the synchronization context captured by
        /// RunWorkerAsync, which is how the bar can be set while the work runs on another thread.
        /// </summary>
        private void backgroundWorker_InstallProgress_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            DlgCustomInstallation_progressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Passes the module selections and the AP-only flag to the finish dialog. The finish
        /// dialog also gets a reference to this form, which is hidden rather than closed.
        /// </summary>
        private void backgroundWorker_InstallProgress_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            DlgFinished DlgFinished1 = new DlgFinished();
            DlgFinished1.sSelectModuleName = this.sSelectModuleName;
            DlgFinished1.sSelectModuleType = this.sSelectModuleType;
            DlgFinished1.bNotShowPrintButton = this.bOnlyAPInstall;
            DlgFinished1.DlgCustomInstallation1 = this;
            DlgFinished1.Show();
            this.Visible = false;
        }

        /// <summary>
        /// Load fires when the form is first shown, after the caller has set the public fields. The
        /// caption from InitializeComponent is replaced with the selected module name.
        /// </summary>
        private void DlgCustomInstallation_Load(object sender, EventArgs e)
        {
            this.Text = sSelectModuleName;
        }
        #endregion
    }
}
