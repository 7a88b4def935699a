/*
 * Collects a SQL Server name, an administrative login and a password, and exposes them through
 * read-only properties. The server list is filled on the first drop-down from the servers SQLDMO
 * can find. The checkbox disables both credential boxes and skips the connection test. Ok runs
 * ValidateInput, which requires a server and a user ID and otherwise tries to open a connection to
 * master, mapping failure messages to specific prompts. Only a passing validation closes the form
 * with OK; Cancel closes with Cancel only after a Yes confirmation.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using SQLDMO;

namespace MiddleTierConfig
{
	/// <summary>
	/// Summary description for frmDbUserInfo.
	/// </summary>
	public class frmDBUserInfo : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox grpDBConfigParams;
		private System.Windows.Forms.ComboBox cmbServer;
		private System.Windows.Forms.Label lblServer;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnDone;
		private System.Windows.Forms.Label lblSep1;
		private System.Windows.Forms.CheckBox chkMSDE;
		private System.Windows.Forms.Label lblUserSelDesc;
		private System.Windows.Forms.Label lblPwd;
		private System.Windows.Forms.Label lblUserID;
		private System.ComponentModel.Container components = null;

		private System.Windows.Forms.TextBox txtUserPwd;
		private System.Windows.Forms.TextBox txtUserID;
		/// <summary>
		/// Returned by DatabaseName and placed in the count query's text; nothing in this class
		/// changes it.
		/// </summary>
		private string m_strMainDBName = "Focus8";

		/// <summary>
		/// Constructor
		/// </summary>
		public frmDBUserInfo()
		{
			InitializeComponent();
		}


		/// <summary>
		/// To dispose the up used resources.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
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
			this.grpDBConfigParams = new System.Windows.Forms.GroupBox();
			this.chkMSDE = new System.Windows.Forms.CheckBox();
			this.lblUserSelDesc = new System.Windows.Forms.Label();
			this.txtUserPwd = new System.Windows.Forms.TextBox();
			this.txtUserID = new System.Windows.Forms.TextBox();
			this.lblPwd = new System.Windows.Forms.Label();
			this.lblUserID = new System.Windows.Forms.Label();
			this.lblSep1 = new System.Windows.Forms.Label();
			this.cmbServer = new System.Windows.Forms.ComboBox();
			this.lblServer = new System.Windows.Forms.Label();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnDone = new System.Windows.Forms.Button();
			this.grpDBConfigParams.SuspendLayout();
			this.SuspendLayout();
			// 
			// grpDBConfigParams
			// 
			this.grpDBConfigParams.Controls.Add(this.chkMSDE);
			this.grpDBConfigParams.Controls.Add(this.lblUserSelDesc);
			this.grpDBConfigParams.Controls.Add(this.txtUserPwd);
			this.grpDBConfigParams.Controls.Add(this.txtUserID);
			this.grpDBConfigParams.Controls.Add(this.lblPwd);
			this.grpDBConfigParams.Controls.Add(this.lblUserID);
			this.grpDBConfigParams.Controls.Add(this.lblSep1);
			this.grpDBConfigParams.Controls.Add(this.cmbServer);
			this.grpDBConfigParams.Controls.Add(this.lblServer);
			this.grpDBConfigParams.Location = new System.Drawing.Point(16, 8);
			this.grpDBConfigParams.Name = "grpDBConfigParams";
			this.grpDBConfigParams.Size = new System.Drawing.Size(352, 192);
			this.grpDBConfigParams.TabIndex = 0;
			this.grpDBConfigParams.TabStop = false;
			// 
			// chkMSDE
			// 
			this.chkMSDE.Location = new System.Drawing.Point(40, 56);
			this.chkMSDE.Name = "chkMSDE";
			this.chkMSDE.Size = new System.Drawing.Size(280, 16);
			this.chkMSDE.TabIndex = 2;
			this.chkMSDE.Text = "Use MSDE SQL Installation";
			this.chkMSDE.CheckedChanged += new System.EventHandler(this.chkMSDE_CheckedChanged);
			// 
			// lblUserSelDesc
			// 
			this.lblUserSelDesc.AutoSize = true;
			this.lblUserSelDesc.Location = new System.Drawing.Point(16, 96);
			this.lblUserSelDesc.Name = "lblUserSelDesc";
			this.lblUserSelDesc.Size = new System.Drawing.Size(224, 13);
			this.lblUserSelDesc.TabIndex = 4;
			this.lblUserSelDesc.Text = "SQL Server User with Administrative privilages";
			// 
			// txtUserPwd
			// 
			this.txtUserPwd.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtUserPwd.Location = new System.Drawing.Point(80, 152);
			this.txtUserPwd.MaxLength = 128;
			this.txtUserPwd.Name = "txtUserPwd";
			this.txtUserPwd.PasswordChar = '*';
			this.txtUserPwd.Size = new System.Drawing.Size(248, 20);
			this.txtUserPwd.TabIndex = 8;
			// 
			// txtUserID
			// 
			this.txtUserID.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtUserID.Location = new System.Drawing.Point(80, 120);
			this.txtUserID.MaxLength = 128;
			this.txtUserID.Name = "txtUserID";
			this.txtUserID.Size = new System.Drawing.Size(248, 20);
			this.txtUserID.TabIndex = 6;
			this.txtUserID.Text = "sa";
			// 
			// lblPwd
			// 
			this.lblPwd.AutoSize = true;
			this.lblPwd.Location = new System.Drawing.Point(16, 152);
			this.lblPwd.Name = "lblPwd";
			this.lblPwd.Size = new System.Drawing.Size(53, 13);
			this.lblPwd.TabIndex = 7;
			this.lblPwd.Text = "Pass&word";
			this.lblPwd.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// lblUserID
			// 
			this.lblUserID.AutoSize = true;
			this.lblUserID.Location = new System.Drawing.Point(24, 120);
			this.lblUserID.Name = "lblUserID";
			this.lblUserID.Size = new System.Drawing.Size(43, 13);
			this.lblUserID.TabIndex = 5;
			this.lblUserID.Text = "User &ID";
			this.lblUserID.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// lblSep1
			// 
			this.lblSep1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblSep1.Location = new System.Drawing.Point(8, 80);
			this.lblSep1.Name = "lblSep1";
			this.lblSep1.Size = new System.Drawing.Size(336, 2);
			this.lblSep1.TabIndex = 3;
			// 
			// cmbServer
			// 
			this.cmbServer.Location = new System.Drawing.Point(84, 24);
			this.cmbServer.Name = "cmbServer";
			this.cmbServer.Size = new System.Drawing.Size(244, 21);
			this.cmbServer.TabIndex = 1;
			this.cmbServer.Text = "(local)";
			this.cmbServer.DropDown += new System.EventHandler(this.cmbServer_DropDown);
			// 
			// lblServer
			// 
			this.lblServer.AutoSize = true;
			this.lblServer.Location = new System.Drawing.Point(36, 24);
			this.lblServer.Name = "lblServer";
			this.lblServer.Size = new System.Drawing.Size(38, 13);
			this.lblServer.TabIndex = 0;
			this.lblServer.Text = "&Server";
			this.lblServer.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// btnCancel
			// 
			this.btnCancel.BackColor = System.Drawing.Color.Transparent;
			this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btnCancel.Location = new System.Drawing.Point(197, 211);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(80, 24);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "&Cancel";
			this.btnCancel.UseVisualStyleBackColor = false;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnDone
			// 
			this.btnDone.BackColor = System.Drawing.Color.Transparent;
			this.btnDone.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btnDone.Location = new System.Drawing.Point(109, 211);
			this.btnDone.Name = "btnDone";
			this.btnDone.Size = new System.Drawing.Size(80, 24);
			this.btnDone.TabIndex = 1;
			this.btnDone.Text = "&Ok";
			this.btnDone.UseVisualStyleBackColor = false;
			this.btnDone.Click += new System.EventHandler(this.btnDone_Click);
			// 
			// frmDBUserInfo
			// 
			this.AcceptButton = this.btnDone;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(384, 245);
			this.Controls.Add(this.grpDBConfigParams);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnDone);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmDBUserInfo";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Database User Details";
			this.TopMost = true;
			this.grpDBConfigParams.ResumeLayout(false);
			this.grpDBConfigParams.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion


		#region Public Properties
		/// <summary>
		/// To get the SQL Server Name
		/// </summary>
		public string Server
		{
			get {return this.cmbServer.Text.Trim();}
		}

		/// <summary>
		/// To get the User ID of SQL Server Administrator
		/// </summary>
		public string UserID
		{
			get {return this.txtUserID.Text.Trim();}
		}

		/// <summary>
		/// To get the Password of Administrator.
		/// </summary>
		public string Password
		{
			// Not trimmed, unlike Server and UserID, so leading or trailing spaces stay part of
			// the password.
			get {return this.txtUserPwd.Text;}
		}

		/// <summary>
		/// To get the name of the main database.
		/// </summary>
		public string DatabaseName
		{
			get {return this.m_strMainDBName;}
		}
		/// <summary>
		/// To get whether the MSDE installation is used.
		/// </summary>
		public bool MSDE
		{
			get {return this.chkMSDE.Checked;}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// to retrieve SQL Servers to which current machine is connected.
		/// </summary>
		private void cmbServer_DropDown(object sender, System.EventArgs e)
		{
			try
			{
				// Enumeration runs only while the list is empty: once filled, later drop-downs
				// return at once, but an empty result or a swallowed error means the next
				// drop-down tries again.
				if(this.cmbServer.Items.Count > 0)
					return;
				this.Cursor = Cursors.WaitCursor;
				NameList lstServerNames;
				ApplicationClass sqlApp = new ApplicationClass();
				lstServerNames = sqlApp.ListAvailableSQLServers();
				this.cmbServer.Items.Clear();
				// The NameList is indexed from 1, so the loop runs 1 to Count inclusive; a Count
				// of 3 adds items 1, 2 and 3.
				for(int i =1 ; i <= lstServerNames.Count ; ++i)
				{
					this.cmbServer.Items.Add(lstServerNames.Item(i).ToString()); 	
				}
			}
			catch{}
			finally{	this.Cursor = Cursors.Default;}
		}

		/// <summary>
		/// Validates the user Input
		/// </summary>
		private bool  ValidateInput()
		{
			try
			{
				
				if(this.cmbServer.Text.Trim().Equals(string.Empty))
				{
					MessageBox.Show(this,"Please provide Server where Database resides.","Missing Information",MessageBoxButtons.OK,MessageBoxIcon.Information);
					this.cmbServer.Focus();
					return false;
				}
				
				// Checked even when the checkbox has disabled this box; the default "sa" passes
				// unless it was cleared first.
				if(this.txtUserID.Text.Trim().Equals(string.Empty))
				{
					MessageBox.Show(this,"Please provide SQL User ID having Administrative Privilages.","Missing Information",MessageBoxButtons.OK,MessageBoxIcon.Information);
					this.txtUserID.Focus();
					return false;
				}

				// With the checkbox checked, only the two empty checks apply and the method
				// returns true without contacting any server.
				if(!this.chkMSDE.Checked)
				{
					SqlConnection sqlCn;
					SqlCommand sqlCmd;
					SqlConnectionStringBuilder csBuilder = new SqlConnectionStringBuilder();
					csBuilder.DataSource = cmbServer.Text.Trim();
					csBuilder.UserID = txtUserID.Text.Trim();
					csBuilder.InitialCatalog = "master";
					// An empty password box leaves Password unset in the builder rather than
					// setting it to an empty string.
					if(this.txtUserPwd.Text != "") csBuilder.Password = this.txtUserPwd.Text;
					sqlCn = new SqlConnection(csBuilder.ConnectionString);
					sqlCmd = new SqlCommand(String.Format("Select Count(*) From SysDatabases Where [Name] = '{0}'",this.m_strMainDBName) ,sqlCn);
					try
					{
						// Validation rests on whether the connection opens; success means the
						// server answered and the login was accepted.
						sqlCmd.Connection.Open();
					}
					catch(Exception ex)
					{
						// Messages are matched by text: the first test ignores case, the second is
						// case-sensitive. Anything else gets the generic prompt with the message
						// appended.
						if(ex.Message.ToLower().IndexOf("server does not exist") >= 0)
						{
							MessageBox.Show("SQL Server does not exists or access denied. Please verify.", "ARMS Database Configuration Error Message", MessageBoxButtons.OK, MessageBoxIcon.Error);
							this.cmbServer.Focus();
							return false;
						}
						else if(ex.Message.IndexOf("Login fail") >= 0)
						{
							MessageBox.Show("Invalid password for the User '" + txtUserID.Text + "'. Please verify.", "Error Message", MessageBoxButtons.OK, MessageBoxIcon.Error);
							txtUserPwd.Text = string.Empty;
							txtUserPwd.Focus();
							return false;
						}
						else
						{
							MessageBox.Show("Invalid User ID / Password for database Administrative User. Please verify. " + ex.Message,"ARMS Database Configuration Error Message",MessageBoxButtons.OK,MessageBoxIcon.Error);
							this.txtUserID.Focus();
							txtUserPwd.Text = "";
							return false;
						}
					}
					finally
					{
						// After a failed open the state is not Open, so Close runs only after a
						// successful one.
						if(sqlCmd.Connection.State == System.Data.ConnectionState.Open) sqlCmd.Connection.Close();
					}
				}
				return true;
			}
			catch
			{
				// Any other exception fails validation silently and leaves the form open.
				return false;
			}
		}
		#endregion

		#region Button Events
		/// <summary>
		/// Asks for confirmation and cancels the Window processing.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			// Answering No keeps the form open with its input unchanged.
			if(MessageBox.Show(this,"This will roll-back the installation. Are you sure to cancel this operation?","ARMS Database Configuration Confirmation",MessageBoxButtons.YesNo,MessageBoxIcon.Question) == DialogResult.Yes)
			{
				DialogResult = DialogResult.Cancel;
				this.Close();
			}
		}

		/// <summary>
		/// Validates the input data and processes the same.
		/// </summary>
		private void btnDone_Click(object sender, System.EventArgs e)
		{
			// A wait cursor covers validation because opening the connection can take a while; the
			// finally restores it even on an early return.
			this.Cursor = Cursors.WaitCursor;
			try
			{
				// Validate the input data 
				if(!this.ValidateInput())
				{
					return;
				}
				this.DialogResult = DialogResult.OK;
				this.Close();
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}
		#endregion

		private void chkMSDE_CheckedChanged(object sender, System.EventArgs e)
		{
			// Both credential boxes are toggled together, enabled exactly when the checkbox is
			// unchecked.
			this.txtUserID.Enabled = this.txtUserPwd.Enabled = !this.chkMSDE.Checked;
		}
	}	
}
