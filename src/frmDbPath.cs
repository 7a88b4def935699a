/*
 * Lets the user type or browse to a folder for a database file and confirm it with Ok. Callers
 * read the public text box after the dialog returns OK. A folder that already exists is accepted
 * as typed. A missing one is created with spaces turned into underscores and its full path is
 * shown for confirmation. On No it is removed, unless that path was already there; on Yes it is
 * opened to the web server account.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace MiddleTierConfig
{
	/// <summary>
	/// Summary description for frmDbPath.
	/// </summary>
	public class frmDbPath : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnBrowse;
		public System.Windows.Forms.TextBox txtFolderPath;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.txtFolderPath = new System.Windows.Forms.TextBox();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.txtFolderPath);
			this.groupBox1.Location = new System.Drawing.Point(6, 7);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(569, 49);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Database file Path";
			// 
			// txtFolderPath
			// 
			this.txtFolderPath.Location = new System.Drawing.Point(6, 19);
			this.txtFolderPath.Name = "txtFolderPath";
			this.txtFolderPath.Size = new System.Drawing.Size(557, 20);
			this.txtFolderPath.TabIndex = 0;
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(496, 62);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(75, 23);
			this.btnOk.TabIndex = 2;
			this.btnOk.Text = "Ok";
			this.btnOk.UseVisualStyleBackColor = true;
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnBrowse
			// 
			this.btnBrowse.Location = new System.Drawing.Point(415, 62);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Size = new System.Drawing.Size(75, 23);
			this.btnBrowse.TabIndex = 1;
			this.btnBrowse.Text = "Browse...";
			this.btnBrowse.UseVisualStyleBackColor = true;
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// 
			// frmDbPath
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(587, 90);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.btnBrowse);
			this.Controls.Add(this.groupBox1);
			this.Name = "frmDbPath";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Select Database path";
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		public frmDbPath()
		{
			InitializeComponent();
		}

		#region Button Click Events
		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
			if(folderBrowserDialog.ShowDialog() == DialogResult.OK)
			{
				this.txtFolderPath.Text = folderBrowserDialog.SelectedPath;
			}
		}
		
		private void btnOk_Click(object sender, System.EventArgs e)
		{			
			try
			{
				// Whitespace-only input counts as empty and keeps the dialog open with an error.
				if(this.txtFolderPath.Text.Trim().Length >0)
				{
					// An existing folder skips creation and the permission grant, so it falls
					// through to closing with OK.
					if(!Directory.Exists(txtFolderPath.Text.Trim()))
					{
						// Checked against the underscored path, because that is what gets created:
						// for "C:\My Data" a folder "C:\My_Data" may already exist, and it must
						// then survive a No answer.
						bool blnExisted = Directory.Exists(txtFolderPath.Text.Trim().Replace(" ","_"));
						DirectoryInfo objDirectoryInfo = Directory.CreateDirectory(txtFolderPath.Text.Trim().Replace(" ","_"));
						if(MessageBox.Show("Full File Path " + System.Environment.NewLine + objDirectoryInfo.FullName,"Directory Confirmation",MessageBoxButtons.YesNo ,MessageBoxIcon.Question)== DialogResult.No)
						{
							if(!blnExisted) Directory.Delete(objDirectoryInfo.FullName,true);
							return;
						}
						else
						{
							// The text box is rewritten with the created full path, so callers see
							// the underscored name, not what was typed.
							txtFolderPath.Text = objDirectoryInfo.FullName;
							GrantPermission(txtFolderPath.Text);
						}
					}
				}
				else
				{
					MessageBox.Show("Please give path for Database file",Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message,Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			// Reached only when no branch above returned, so errors and a No answer leave the
			// dialog open.
			DialogResult=DialogResult.OK;
		}

		#endregion

		#region Private Functions
		
		private void GrantPermission(string strFolder)
		{
			OperatingSystem osInfo = System.Environment.OSVersion;
			// Windows NT version 6 or later uses icacls for IIS_IUSRS; older systems use cacls for
			// ASPNET.
			bool bNT6 = (osInfo.Platform == PlatformID.Win32NT && osInfo.Version.Major >= 6);
			if(bNT6)
			{
				Process grantPermissions = new Process();
				grantPermissions.StartInfo.FileName  = "icacls.exe";
				grantPermissions.StartInfo.Arguments =   "\"" + strFolder + "\"" + @" /grant IIS_IUSRS:(OI)(CI)(F)";
				grantPermissions.StartInfo.CreateNoWindow = true;
				grantPermissions.StartInfo.UseShellExecute = false;
				grantPermissions.Start();
				// Blocks until the tool exits, so the dialog closes only after the grant has run.
				grantPermissions.WaitForExit();
				grantPermissions.Close();
			}
			else
			{
				Process grantPermissions = new Process();
				grantPermissions.StartInfo.FileName  = "cacls.exe";
				grantPermissions.StartInfo.Arguments =  "\"" + strFolder + "\"" +  @" /e /c /g ASPNET:F";
				grantPermissions.StartInfo.CreateNoWindow = true;
				grantPermissions.StartInfo.UseShellExecute  = false;
				grantPermissions.Start();
				grantPermissions.WaitForExit();
				grantPermissions.Close();
			}

		}
		#endregion
	}
}
