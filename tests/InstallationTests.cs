/*
 * Starts the built program under Mono as a separate process for each test and checks what it
 * leaves behind. Each test gets a fresh temp folder holding drivers.ini and sometimes
 * CustomSelect.ini. The program gets that folder as TMPDIR, and the <name>.log files that Log
 * reads back appear there. Windows are found by exact visible title through xdotool, and the tests
 * wait for the finish dialog before reading logs. TearDown kills a process that is still running
 * and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NUnit.Framework;

namespace TalveTix.Tests
{
    /// <summary>
    /// Runs the built program the way `make run` does, with its own temp and working folders,
    /// and reads back what the installer stand-ins logged.
    /// </summary>
    [TestFixture]
    public class InstallationTests
    {
        static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../src/bin"));
        const string Mdl = "TalveTix M200";
        const string Queue = "TalveTix_M200_PCL";
        /// <summary>
        /// module is "Module " plus the unique folder name, so a title search can only match this
        /// run's windows.
        /// </summary>
        string temp, work, module;
        Process program;

        [SetUp]
        public void SetUp()
        {
            // The GUID "N" format gives 32 hex digits with no dashes, so each test's folder is
            // new.
            temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            work = Directory.CreateDirectory(Path.Combine(temp, "work")).FullName;
            module = "Module " + Path.GetFileName(temp);
            // The PCL and PS selections here are what the PCLSetup.exe and PSSetup.exe assertions
            // rely on.
            File.WriteAllText(Path.Combine(temp, "drivers.ini"),
                "[DriverSelect]\nModel=1\nSelection1=PCL\nSelection2=PS\n[PrinterCount]\nCount=2\n");
        }

        [TearDown]
        public void TearDown()
        {
            // program is null when a test fails before Start, and a process still running is
            // killed before its folder is deleted.
            if (program != null && !program.HasExited)
                program.Kill();
            Directory.Delete(temp, true);
        }

        /// <summary>
        /// A null customSelect writes no CustomSelect.ini at all. The module goes as the first
        /// argument and option as the second, which is what Main reads.
        /// </summary>
        void Start(string customSelect, string usbDevices, string option = "")
        {
            if (customSelect != null)
                File.WriteAllText(Path.Combine(temp, "CustomSelect.ini"), customSelect);
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Bin + "/TalveTix.exe\" \"" + module + "\" " + option);
            info.UseShellExecute = false;
            info.WorkingDirectory = work;
            // MONO_IOMAP=all lets Mono resolve the program's backslash and mixed-case paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Paths the program builds from windir land under Bin, which is why the removal test
            // expects Bin/windir/Temp/... paths.
            info.EnvironmentVariables["windir"] = Bin + "/windir";
            info.EnvironmentVariables["TMPDIR"] = temp;
            info.EnvironmentVariables["USB_DEVICES"] = usbDevices;
            program = Process.Start(info);
        }

        static string Xdotool(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdotool", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process xdotool = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot stall both
                // processes.
                string output = xdotool.StandardOutput.ReadToEnd().Trim();
                xdotool.WaitForExit();
                return output;
            }
        }

        static string Visible(string name)
        {
            // The anchored pattern matches only an exact title. It returns window ids one per
            // line, or "" when there are none.
            return Xdotool("search --onlyvisible --name \"^" + name + "$\"");
        }

        /// <summary>
        /// Waits for a visible window titled with the module name other than the one given.
        /// </summary>
        string WaitForWindow(string other)
        {
            // 300 tries 200 ms apart give about 60 seconds before the test fails.
            for (int i = 0; i < 300; i++)
            {
                // Splitting "" yields one empty string, which the check skips.
                foreach (string window in Visible(module).Split('\n'))
                    if (window != "" && window != other)
                        return window;
                Thread.Sleep(200);
            }
            Assert.Fail("no window titled " + module);
            // Assert.Fail throws, so this return only gives every path a value.
            return null;
        }

        /// <summary>
        /// The progress dialog comes first; the next window titled with the module name is
        /// DlgFinished, which opens once every installer has run.
        /// </summary>
        string WaitForFinished()
        {
            return WaitForWindow(WaitForWindow(null));
        }

        string[] Log(string name)
        {
            string path = Path.Combine(temp, name + ".log");
            // null rather than an empty array marks an installer that never ran.
            return File.Exists(path) ? File.ReadAllLines(path) : null;
        }

        [Test]
        public void NetworkInstall_GivesPrintersThePortAndScannersTheHost()
        {
            Start("[CustomSelect]\nScannerDriver=1\n[NetworkPort]\nPortName=\"IP 127.0.0.1\"\nIP_Host=\"127.0.0.1\"\n", "");
            WaitForFinished();
            CollectionAssert.Contains(Log("PCLSetup.exe"), "/zport:IP 127.0.0.1");
            CollectionAssert.Contains(Log("PSSetup.exe"), "/zport:IP 127.0.0.1");
            // Printers get the PortName value and scanner installers get IP_Host, while
            // ScanSetup.exe must not run.
            CollectionAssert.Contains(Log("NetScanSetup.exe"), "/zport:127.0.0.1");
            CollectionAssert.Contains(Log("WIASetup.exe"), "/zport:127.0.0.1");
            Assert.IsNull(Log("ScanSetup.exe"));
        }

        [Test]
        public void UsbInstall_ReadsThePortOfTheFirstPrinterBackFromTheSpooler()
        {
            // Adds a CUPS queue whose device URI the program can read back. The finally removes it
            // even if waiting fails, before any assertion runs.
            Process.Start("lpadmin", "-p " + Queue + " -E -v socket://localhost:9100").WaitForExit();
            try
            {
                // USB_DEVICES lists an unrelated device before the model, so the model has to be
                // picked out of the list.
                Start("[CustomSelect]\nScannerDriver=1\n", "other;" + Mdl);
                WaitForFinished();
            }
            finally
            {
                Process.Start("lpadmin", "-x " + Queue).WaitForExit();
            }
            CollectionAssert.Contains(Log("PCLSetup.exe"), "/zDriver");
            CollectionAssert.Contains(Log("PSSetup.exe"), "/zport:socket://localhost:9100");
            // The three lines are the executable path, -s and -f2, with no /z argument.
            Assert.AreEqual(3, Log("ScanSetup.exe").Length, "-s -f2 and no /z");
            Assert.IsNull(Log("NetScanSetup.exe"));
            Assert.IsNull(Log("WIASetup.exe"));
        }

        [Test]
        public void EarlierInstall_IsRemovedBeforeInstalling()
        {
            // Under Mono the Program Files (x86) check looks at " (x86)\<InstallFolder>" in the
            // working folder; MONO_IOMAP leaves the backslashes of a relative path as they are, so the
            // folder is named with them.
            Directory.CreateDirectory(Path.Combine(work, " (x86)\\WelnoRo\\PrinterDriver\\PCL"));
            Start("[CustomSelect]\n", Mdl);
            WaitForFinished();
            string[] removal = Log("PCLUninst.iss");
            Assert.IsNotNull(removal, "no removal ran");
            // The first log line is the executable path, under the windir given in Start.
            Assert.AreEqual(Bin + "/windir/Temp/WelnoroTemp/PCLSetup.exe", removal[0]);
            CollectionAssert.Contains(removal, "/removeonly");
            // -f1 is joined to the path with no space, and the path mixes the / of Bin with the
            // program's backslashes.
            CollectionAssert.Contains(removal, "-f1" + Bin + "/windir\\Temp\\WelnoroTemp\\PCLUninst.iss");
            Assert.IsNotNull(Log("PCLSetup.exe"));
            // PS had no earlier folder, so no removal runs for it.
            Assert.IsNull(Log("PSUninst.iss"));
        }

        [Test]
        public void Branches_APOnlySkipsTheProbeAndNoCustomSelectInstallsNothing()
        {
            Start("[CustomSelect]\nAPOnly=true\n", "", "APOnly");
            WaitForFinished();
            CollectionAssert.Contains(Log("PCLSetup.exe"), "/zDriver");
            // "" means no window has that title, so the print button stays hidden for an AP-only
            // install.
            Assert.AreEqual("", Visible("Print Test Page"));
            // The first run is killed and its CustomSelect.ini and logs are deleted, so the second
            // run starts with neither.
            program.Kill();
            File.Delete(Path.Combine(temp, "CustomSelect.ini"));
            foreach (string log in Directory.GetFiles(temp, "*.log"))
                File.Delete(log);

            Start(null, Mdl);
            string progress = WaitForWindow(null);
            Assert.AreNotEqual("", Visible("Installation in progress..."));
            // After 8 seconds the progress window must still be the only window with the module
            // title, and no log may exist.
            Thread.Sleep(8000);
            Assert.AreEqual(progress, Visible(module));
            Assert.IsEmpty(Directory.GetFiles(temp, "*.log"));
        }

        [Test]
        public void Finish_ShowsDlgFinishedAndEndsTheProgram()
        {
            Start("[CustomSelect]\n[NetworkPort]\nIP_Host=127.0.0.1\n", "");
            string finished = WaitForFinished();
            // Only one window now has the module title, so the progress dialog has closed.
            Assert.AreEqual(finished, Visible(module), "the progress dialog hides");
            Assert.AreNotEqual("", Visible("Print Test Page"));
            // Return triggers the AcceptButton, Finish, which closes the main form, so the process
            // must exit within 10 seconds.
            Xdotool("windowfocus --sync " + finished + " key Return");
            Assert.IsTrue(program.WaitForExit(10000));
        }
    }
}
