/*
 * Shows the last dialog of the install, with a completion label, a button that prints a one-line
 * test page on the default printer, and a Finish button. The caller fills the public fields before
 * showing it. Load puts the module name in the title and hides Print when bNotShowPrintButton is
 * set.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace TalveTix
{
    public class DlgFinished : Form
    {
        private System.Windows.Forms.Label DlgFinished_label_Top;
        private System.Windows.Forms.Button DlgFinished_button_Print;
        private System.Windows.Forms.Button DlgFinished_button_Finish;
        private static ResourceManager SysLanguageRM = new ResourceManager("TalveTix.Resourcees.localize", Assembly.GetExecutingAssembly());

        public string sSelectModuleName;
        public string sSelectModuleType;
        public bool bNotShowPrintButton = false;
        /// <summary>
        /// Finish calls Close on this, so it must be set before the dialog is shown.
        /// </summary>
        public DlgCustomInstallation DlgCustomInstallation1;

        public DlgFinished()
        {
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.DlgFinished_label_Top = new System.Windows.Forms.Label();
            this.DlgFinished_button_Print = new System.Windows.Forms.Button();
            this.DlgFinished_button_Finish = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // DlgFinished_label_Top
            // 
            this.DlgFinished_label_Top.AutoSize = true;
            this.DlgFinished_label_Top.Location = new System.Drawing.Point(14, 11);
            this.DlgFinished_label_Top.Name = "DlgFinished_label_Top";
            this.DlgFinished_label_Top.TabIndex = 2;
            this.DlgFinished_label_Top.Text = SysLanguageRM.GetString("Str_Installation_Complete");
            // 
            // DlgFinished_button_Print
            // 
            this.DlgFinished_button_Print.Location = new System.Drawing.Point(14, 60);
            this.DlgFinished_button_Print.Name = "DlgFinished_button_Print";
            this.DlgFinished_button_Print.Size = new System.Drawing.Size(140, 29);
            this.DlgFinished_button_Print.TabIndex = 1;
            this.DlgFinished_button_Print.Text = SysLanguageRM.GetString("Str_Print_Test_Page");
            this.DlgFinished_button_Print.Click += new System.EventHandler(this.DlgFinished_button_Print_Click);
            // 
            // DlgFinished_button_Finish
            // 
            this.DlgFinished_button_Finish.Location = new System.Drawing.Point(257, 60);
            this.DlgFinished_button_Finish.Name = "DlgFinished_button_Finish";
            this.DlgFinished_button_Finish.Size = new System.Drawing.Size(100, 29);
            this.DlgFinished_button_Finish.TabIndex = 0;
            this.DlgFinished_button_Finish.Text = SysLanguageRM.GetString("Str_Finish");
            this.DlgFinished_button_Finish.Click += new System.EventHandler(this.DlgFinished_button_Finish_Click);
            // 
            // DlgFinished
            // 
            this.AcceptButton = this.DlgFinished_button_Finish;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(371, 108);
            this.ControlBox = false;
            this.Controls.Add(this.DlgFinished_button_Finish);
            this.Controls.Add(this.DlgFinished_button_Print);
            this.Controls.Add(this.DlgFinished_label_Top);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DlgFinished";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.DlgFinished_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void DlgFinished_Load(object sender, EventArgs e)
        {
            this.Text = sSelectModuleName;
            // An AP-only install put no printer in place, so there is nothing to test.
            this.DlgFinished_button_Print.Visible = !bNotShowPrintButton;
        }

        private void DlgFinished_button_Print_Click(object sender, EventArgs e)
        {
            PrintDocument TestPage = new PrintDocument();
            // The document name is also the page text, which TestPage_PrintPage reads back from
            // the sender: the localized test-page word, a space, then the module name.
            TestPage.DocumentName = SysLanguageRM.GetString("Str_Test_Page") + " " + sSelectModuleName;
            TestPage.PrintPage += new PrintPageEventHandler(this.TestPage_PrintPage);
            try
            {
                // HasMorePages is never set, so exactly one page prints; a failure such as no
                // printer shows a message box instead of ending the program.
                TestPage.Print();
            }
            catch (Exception ee)
            {
                MessageBox.Show("Error: " + ee.Message);
            }
        }

        private void TestPage_PrintPage(object sender, PrintPageEventArgs e)
        {
            e.Graphics.DrawString(((PrintDocument)sender).DocumentName, this.Font, Brushes.Black, e.MarginBounds.Location);
        }

        /// <summary>
        /// DlgCustomInstallation is the form that Application.Run runs, so closing it ends the
        /// program.
        /// </summary>
        private void DlgFinished_button_Finish_Click(object sender, EventArgs e)
        {
            DlgCustomInstallation1.Close();
        }
    }
}
