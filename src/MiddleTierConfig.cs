/*
 * Runs as a setup installer: Install records the install folder in the registry, then collects
 * database connection details and writes them into the DbConfig.xml file under bin\XMLFiles next
 * to the assembly. The details come from a dialog the first time, and the dialog's answers are
 * saved to DbSettings.xml in the current directory. On later runs they are read back from that
 * file instead. For one installation name it also creates CompanyList.xml from the FocusERP,
 * Company and CompanyDetails classes, after granting the web worker account rights on its folder.
 * The remaining static and private helpers cover web service config rewriting, folder ACLs and
 * network shares. Failures inside Install surface as InstallException, which makes setup roll
 * back.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Windows.Forms;
using System.Configuration.Install;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Data;
using System.Xml.Serialization;

namespace MiddleTierConfig
{
	/// <summary>
    /// Summary description for MiddleTierConfig.
	/// </summary>
	[RunInstaller(true)]
    public class MiddleTierConfig : System.Configuration.Install.Installer
	{
		///<summary>
		/// Required designer variable.
		///</summary>
		private System.ComponentModel.Container components = null;

		public MiddleTierConfig()
		{
			InitializeComponent();
		}

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }


        private void GrantPermission(string strFolder)
        {
            OperatingSystem os = Environment.OSVersion;
            // Chooses the tool by major version: NT version 6.1 gives major 6, so icacls is used;
            // 5.1 gives major 5, so cacls is used.
            Boolean blnIsVistaOrLater = (os.Platform == PlatformID.Win32NT && os.Version.Major >= 6);
            // On Windows Vista or later give full-permission to 'IIS_IUSRS'
            if (blnIsVistaOrLater)
            {
                System.Diagnostics.Process myProc = new System.Diagnostics.Process();
                myProc.StartInfo.FileName = "icacls.exe";
                // The (OI)(CI) flags make the Full Control grant inheritable by files and
                // subfolders. Files created in the folder later therefore pick it up too.
                myProc.StartInfo.Arguments = "\"" + strFolder + "\" /grant IIS_IUSRS:(OI)(CI)(F)";
                myProc.StartInfo.CreateNoWindow = true;
                myProc.StartInfo.UseShellExecute = false;
                myProc.Start();
                // Blocks until the tool exits, so the permission is in place before the caller
                // writes into the folder.
                myProc.WaitForExit();
                myProc.Close();
            }
            else
            {
                System.Diagnostics.Process myProc = new System.Diagnostics.Process();
                myProc.StartInfo.FileName = "cacls.exe";
                // /e edits the existing ACL instead of replacing it, /c continues past errors, and
                // /g grants Full Control to the ASPNET account.
                myProc.StartInfo.Arguments = "\"" + strFolder + "\" /e /c /g ASPNET:F";
                myProc.StartInfo.CreateNoWindow = true;
                myProc.StartInfo.UseShellExecute = false;
                myProc.Start();
                myProc.WaitForExit();
                myProc.Close();
            }
        }


        public override void Install(IDictionary stateSaver)
        {
            try
            {
                // The base installer runs first, so its own steps and state saving happen before
                // any custom configuration.
                base.Install(stateSaver);

                string virtualDir = "";
                string strInstallationName = "";

                // With no setup parameters both values stay empty, and the registry value name
                // becomes just " Virtual Dir".
                if (Context.Parameters.Count > 0)
                {
                    // If the InstallationName key is absent the lookup gives null, so Trim throws
                    // and the outer catch reports it as an InstallException.
                    strInstallationName = Context.Parameters["InstallationName"].Trim();
                    virtualDir = Context.Parameters["assemblypath"].Trim();
                    int indexOfVirtualDir = virtualDir.LastIndexOf(Path.DirectorySeparatorChar);
                    // Strips the file name from the assembly path, keeping its folder. For
                    // example, "C:\Site\bin\Setup.dll" becomes "C:\Site\bin".
                    virtualDir = virtualDir.Substring(0, indexOfVirtualDir);
                }

                // Opens HKLM\SOFTWARE for writing, so setup must run with administrative rights or
                // this throws.
                RegistryKey regBase = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                RegistryKey regFocus = regBase.CreateSubKey("Focus");
                // The value name includes the installation name, so each installation keeps its
                // own folder entry under the same key.
                regFocus.SetValue(strInstallationName + " Virtual Dir", virtualDir);

                // One installation name skips database configuration entirely. The registry step
                // above still runs for it.
                if (strInstallationName != "FocusIntegration")
                {
                    // DbSettings.xml is looked up in the process's current directory, not the
                    // assembly folder. Where setup runs from therefore decides whether the dialog
                    // appears.
                    string strStartupPath = Environment.CurrentDirectory;
                    bool blnMSDEDatabase = false;
                    string dbSvr = "";
                    string dbUserID = "";
                    string dbUserPwd = "";
                    string dbName = "";

                    if (!System.IO.File.Exists(strStartupPath + @"\DbSettings.xml"))
                    {
                        //Database install info form.
                        frmDBUserInfo objDbInfo = new frmDBUserInfo();
                        DialogResult dialogResult = objDbInfo.ShowDialog();

                        if (dialogResult.Equals(DialogResult.Cancel))
                        {
                            // Cancelling aborts setup. The outer catch re-wraps this exception, so
                            // the final message carries both texts.
                            throw new InstallException("Error occured / User cancelled when trying to Configure Application Database.");
                        }
                        else
                        {
                            // The dialog's MSDE flag later decides which WriteToDBConfigFile
                            // overload runs.
                            blnMSDEDatabase = objDbInfo.MSDE;
                            dbSvr = objDbInfo.Server;
                            dbUserID = objDbInfo.UserID;
                            dbUserPwd = objDbInfo.Password;
                            dbName = objDbInfo.DatabaseName;

                            //Write database user info to hidden file before restoring database.
                            WriteDbSettings(strStartupPath + @"\DbSettings.xml", blnMSDEDatabase, dbSvr, dbUserID, dbUserPwd, dbName);
                        }

                    }//end not exists DbSettings.xml
                    else
                    {
                        //Load the DbSettings.xml datatable and get the db info.
                        DataSet dsDBSettings = new DataSet("DBSettings");
                        // Reads back the single-table file that WriteDbSettings produces.
                        dsDBSettings.ReadXml(strStartupPath + @"\DbSettings.xml");

                        // If DBTable is missing, every value keeps its default. The flag stays
                        // false, so the SQL overload runs with empty strings.
                        if (dsDBSettings.Tables.Contains("DBTable"))
                        {
                            // Reads Tables[0] and Rows[0] by position, which matches DBTable
                            // because WriteDbSettings writes exactly one table with one row.
                            blnMSDEDatabase = Convert.ToBoolean(dsDBSettings.Tables[0].Rows[0]["blnMSDEDatabase"]);
                            dbSvr = dsDBSettings.Tables[0].Rows[0]["dbSvr"].ToString();
                            dbName = dsDBSettings.Tables[0].Rows[0]["dbName"].ToString();
                            dbUserID = dsDBSettings.Tables[0].Rows[0]["dbUserID"].ToString();
                            dbUserPwd = dsDBSettings.Tables[0].Rows[0]["dbUserPwd"].ToString();
                        }
                    }//end if-else exists DBSettings.xml

                    //Write the Database information to the App Config file.
                    if (blnMSDEDatabase)
                        WriteToDBConfigFile(dbSvr, dbName);
                    else
                        WriteToDBConfigFile(dbSvr, dbUserID, dbUserPwd, dbName);
                }

                if (strInstallationName == "Focus.MasterServices.Web")
                {
                    // Only this installation name creates the company list file.
                    this.CompanyListUpdating();
                }
            }
            catch (System.Exception installationException)
            {
                throw new InstallException("Error occured trying to install && configure Database. " + installationException.Message);
            }
        }

        /// <summary>
        /// Builds a one-table, one-row DataSet whose column names match what Install reads back. It
        /// then writes it as XML, replacing any existing file at the path.
        /// </summary>
        private void WriteDbSettings(string strFilePath, bool blnMSDEDatabase, string dbSvr, string dbUserID, string dbUserPwd, string dbName)
        {
            DataSet dataSet = new DataSet("DBSettings");

            DataTable dataTable;
            DataColumn dataColumn;
            DataRow dataRow;

            dataTable = new DataTable("DBTable");

            dataColumn = new DataColumn("blnMSDEDatabase", typeof(System.Boolean));
            dataTable.Columns.Add(dataColumn);

            dataColumn = new DataColumn("dbSvr", typeof(System.String));
            dataTable.Columns.Add(dataColumn);

            dataColumn = new DataColumn("dbUserID", typeof(System.String));
            dataTable.Columns.Add(dataColumn);

            dataColumn = new DataColumn("dbUserPwd", typeof(System.String));
            dataTable.Columns.Add(dataColumn);

            dataColumn = new DataColumn("dbName", typeof(System.String));
            dataTable.Columns.Add(dataColumn);

            dataRow = dataTable.NewRow();

            // The index-based assignments follow the order the columns were added above, so adding
            // or reordering columns means changing both places.
            dataRow[0] = blnMSDEDatabase;
            dataRow[1] = dbSvr;
            dataRow[2] = dbUserID;
            dataRow[3] = dbUserPwd;
            dataRow[4] = dbName;

            dataTable.Rows.Add(dataRow);

            dataSet.Tables.Add(dataTable);

            dataSet.WriteXml(strFilePath);
        }

        /// <summary>
        /// Creates CompanyList.xml only when it does not already exist, so a reinstall keeps an
        /// existing list. Any error is rethrown as an InstallException carrying only the message.
        /// </summary>
        private void CompanyListUpdating()
        {
            try
            {
                FocusERP focusERPObject = null;
                XmlSerializer xmlseri = new XmlSerializer(typeof(FocusERP));
                string path = this.GetType().Assembly.Location;
                // For an assembly at "C:\Site\Setup.dll" this gives
                // "C:\Site\bin\XMLFiles\CompanyList.xml". strPath below is then
                // "C:\Site\bin\XMLFiles".
                path = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar)) + "\\bin\\XMLFiles\\CompanyList.xml";
                string strPath = path.Substring(0, path.LastIndexOf("\\"));

                if (!File.Exists(path))
                {
                    string strDataBasePath = "";
                    frmDbPath objDbPath = new frmDbPath();
                    // If the dialog is not accepted the path stays empty, and DataBasePath below
                    // becomes a single backslash.
                    if (objDbPath.ShowDialog() == DialogResult.OK)
                    {
                        strDataBasePath = objDbPath.txtFolderPath.Text;
                    }
                    StreamWriter textWriter;
                    // An empty Company array serializes as an empty element, so the file holds
                    // settings but no companies yet.
                    focusERPObject = new FocusERP() { DataBasePath = strDataBasePath + "\\", DatabaseInitial = "Focus8", Company = new Company[0] };
                    // CreateDirectory also creates any missing parent folders. Skipping it when
                    // the folder exists keeps reinstalls quiet.
                    if (!Directory.Exists(focusERPObject.DataBasePath))
                        Directory.CreateDirectory(focusERPObject.DataBasePath);
                    // The grant happens before the file is created, so the new file inherits the
                    // rule through the (OI)(CI) or cacls grant.
                    GrantPermission(strPath);
                    // StreamWriter creates or overwrites the file, but it throws if the XMLFiles
                    // folder itself is absent.
                    textWriter = new StreamWriter(path);
                    xmlseri.Serialize(textWriter, focusERPObject);
                    textWriter.Flush();
                    textWriter.Close();
                }
            }
            catch (Exception ex) {
                throw new InstallException(ex.Message);
            }
        }

        /// <summary>
        /// Overwrites the first row of the Database table in DbConfig.xml with SQL login details.
        /// This overload has no catch, so errors reach the catch in Install.
        /// </summary>
        private void WriteToDBConfigFile(string Server, string UserID, string Password, string DatabaseName)
		{
			string configFilePath = this.GetType().Assembly.Location;
			int indexOfDll = configFilePath.LastIndexOf(Path.DirectorySeparatorChar);
            configFilePath = configFilePath.Substring(0, indexOfDll) + "\\bin\\XMLFiles\\DbConfig.xml";
			
			DataSet myDataSet = new DataSet("DBConfigSettings");
			myDataSet.ReadXml(configFilePath);
			if(myDataSet != null)
			{
				// Assumes DbConfig.xml already has a Database table with these columns and at
				// least one row. Otherwise indexing throws.
				myDataSet.Tables["Database"].Rows[0]["Data_Source"]= Server;
				myDataSet.Tables["Database"].Rows[0]["Initial_Catalog"]= DatabaseName;
				myDataSet.Tables["Database"].Rows[0]["User_Id"] = UserID;
				myDataSet.Tables["Database"].Rows[0]["Password"] = Password;
				myDataSet.WriteXml(configFilePath);
			}
		}

        /// <summary>
        /// Used for the MSDE case. It sets fixed single-letter values in two tables and puts server
        /// and database into the second ConnectionParams row, then saves the file in place.
        /// </summary>
        private void WriteToDBConfigFile(string Server, string DatabaseName)
        {
            try {
                string configFilePath = this.GetType().Assembly.Location;
                int indexOfDll = configFilePath.LastIndexOf(Path.DirectorySeparatorChar);
                configFilePath = configFilePath.Substring(0, indexOfDll) + "\\bin\\XMLFiles\\DbConfig.xml";

                DataSet dsMyDataSet = new DataSet("DBConfigSettings");
                dsMyDataSet.ReadXml(configFilePath);
                if (dsMyDataSet != null)
                {
                    string[] stringInstanceType = { "P" };
                    // Assigning ItemArray replaces the row's values by position, starting from the
                    // first column.
                    dsMyDataSet.Tables["CurrentInstanceType"].Rows[0].ItemArray = stringInstanceType;

                    string[] stringSQLServerType = { "D" };
                    dsMyDataSet.Tables["CurrentSQLServerType"].Rows[0].ItemArray = stringSQLServerType;

                    string[] stringConnectionParam = { Server, DatabaseName };
                    // Targets Rows[1], so ConnectionParams must already hold at least two rows or
                    // this throws.
                    dsMyDataSet.Tables["ConnectionParams"].Rows[1].ItemArray = stringConnectionParam;

                    dsMyDataSet.WriteXml(configFilePath);
                }
            } catch(Exception ex){
                throw new InstallException(ex.Message);
            }
        }

        /// <summary>
        /// Builds a home-folder path on a fixed administrative share, creates it, and then applies
        /// the account's ACL. Errors are shown in a message box and not rethrown.
        /// </summary>
        public static void CreateFolder(string accountName, string homeFolder)
        {
            try
            {
                string mappedPath = @"\\server\c$\Home\" + homeFolder + @"\" + accountName;
                // CreateDirectory creates intermediate folders and does nothing if the path
                // already exists.
                System.IO.Directory.CreateDirectory(mappedPath);
                FolderACL(accountName, mappedPath);
            }
            catch (Exception e)
            {
                MessageBox.Show("Error: " + e.ToString());
            }

        }
        /// <summary>
        /// Gives the account Full Control through two rules: one on the folder itself and one that
        /// only children inherit. Nothing takes effect until SetAccessControl is called at the end.
        /// </summary>
        public static void FolderACL(string accountName, string folderPath)
        {
            FileSystemRights Rights = FileSystemRights.FullControl;

            bool isModified = false;

            //first grant "Full Control" to this folder only
            InheritanceFlags inheritanceFlags = InheritanceFlags.None;
            //PropagationFlags.NoPropagateInherit to apply to this folder only
            FileSystemAccessRule accessRule;

            inheritanceFlags = InheritanceFlags.None;
            accessRule = new FileSystemAccessRule(accountName, Rights,
                                                  inheritanceFlags,
                                                  PropagationFlags.NoPropagateInherit,
                                                  AccessControlType.Allow);

            System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(folderPath);
            DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();

            // Set removes any existing Allow rules for this account before adding this one.
            // Repeated runs therefore do not stack duplicate entries.
            directorySecurity.ModifyAccessRule(AccessControlModification.Set,
                                               accessRule, out isModified);
            //now create purly inherited perms
            inheritanceFlags = InheritanceFlags.None;
            inheritanceFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

            // InheritOnly combined with container and object inheritance applies Full Control to
            // subfolders and files, but not a second time to the folder itself.
            accessRule = new FileSystemAccessRule(accountName, Rights,
                                                  inheritanceFlags,
                                                  PropagationFlags.InheritOnly,
                                                  AccessControlType.Allow);



            // add
            directorySecurity.ModifyAccessRule(AccessControlModification.Add,
                                               accessRule, out isModified);

            // Writes the modified security descriptor back to disk. Both rule changes above exist
            // only in memory until this call.
            directoryInfo.SetAccessControl(directorySecurity);
        }


        /// <summary>
        /// Asks WMI on a fixed machine to create a share through Win32_Share.Create, passing path,
        /// share name and a third argument. The method's return value is shown in a message box.
        /// </summary>
        private static void makeShare(string filepath, string sharename)
        {
            try
            {
                string machinename = "server";
                string scopeStr = String.Format(@"\\{0}\root\cimv2", machinename);
                System.Management.ManagementScope scope = new System.Management.ManagementScope(scopeStr);
                System.Management.ManagementClass managementClass = new System.Management.ManagementClass("Win32_Share");
                managementClass.Scope = scope;

                object[] Params = new object[3];
                Params[0] = filepath;
                Params[1] = sharename;
                Params[2] = "0";
                object obj = managementClass.InvokeMethod("Create", Params);
                System.Windows.Forms.MessageBox.Show(obj.ToString());
            }
            catch (System.SystemException e)
            {
                // System exceptions such as connection or access failures go to the console and
                // are not rethrown.
                System.Console.WriteLine("Error attempting to create share {0}:", sharename);
                System.Console.WriteLine(e.Message);
            }
        }


        /// <summary>
        /// Points the web service setting in the app or web config at a new server and virtual
        /// directory. It first checks that the service answers at the new address.
        /// </summary>
        private bool UpdateConfigSettings(string webServerName, string webServices)
        {
            bool returnValue = false;

            try
            {
                string configFilePath = GetConfigFileLocation();
                DataSet dsConfigDataSet = new DataSet("WebServicesXml");

                if (configFilePath.Equals(string.Empty))
                {
                    return false;
                }

                // Probing the new address before touching the file means an unreachable service
                // leaves the config unchanged.
                if (CheckWebServiceExists("http://" + webServerName + "/" + webServices + "/wsDBServices.asmx").Equals(false))
                {
                    throw new InstallException("Required Web Services were not found at the specified URL. Please verify.");
                }

                dsConfigDataSet.ReadXml(configFilePath);

                if (dsConfigDataSet != null)
                {
                    string nodeName, nodeValue;
                    // Assumes the config has setting elements with name and value children, which
                    // ReadXml loads as a "setting" table.
                    foreach (DataRow rowNode in dsConfigDataSet.Tables["setting"].Rows)
                    {
                        // Keeps the text after the first underscore, in upper case. For example,
                        // "App_WSDBServices_wsDBServices" becomes "WSDBSERVICES_WSDBSERVICES". A
                        // name without an underscore gives index -1 + 1 = 0, so the whole name is
                        // kept.
                        nodeName = rowNode["name"].ToString().ToUpper().Substring(rowNode["name"].ToString().IndexOf("_") + 1);
                        if (nodeName.Equals("WSDBSERVICES_WSDBSERVICES"))
                        {
                            nodeValue = rowNode["value"].ToString();
                            // The row is replaced only when the rewrite succeeded, so a malformed
                            // old value is left as it was.
                            if (SetWebServiceAddress(webServerName,
                                                    webServices,
                                                    ref nodeValue).Equals(true))
                                rowNode["value"] = nodeValue;
                        }
                    }
                    // Writes the whole DataSet back over the config file, not just the changed
                    // value.
                    dsConfigDataSet.WriteXml(configFilePath);
                }

                returnValue = true;
            }
            catch (Exception setupException)
            {
                // Also re-wraps the "not found" InstallException thrown above, adding the method
                // name to its message.
                throw new InstallException(setupException.Message + " - Data Services UpdateConfigSettings");
            }

            return returnValue;
        }

        private string GetConfigFileLocation()
        {
            System.Reflection.Assembly dllAssembly;
            dllAssembly = this.GetType().Assembly;
            string msiPath = dllAssembly.Location;
            // Prefers WinUI.exe.config beside the assembly. It falls back to Web.config and throws
            // if neither exists, so it never returns a missing path.
            string configFilePath = msiPath.Substring(0, msiPath.LastIndexOf("\\")) + "\\WinUI.exe.config";

            if (File.Exists(configFilePath) == false) //use this for ACCPAC installation setup
            {
                configFilePath = msiPath.Substring(0, msiPath.LastIndexOf("\\")) + "\\Web.config";
                if (!File.Exists(configFilePath)) //use this for Focus web setup
                    throw new InstallException("Required configuration file is missing. Try reinstalling or contact Program Vendor.");
            }
            return configFilePath;
        }

        private bool CheckWebServiceExists(string webServiceURL)
        {
            System.Net.WebRequest myWebRequest = System.Net.WebRequest.Create(webServiceURL);
            System.Net.WebResponse myWebResponse = null;
            try
            {
                // GetResponse throws a WebException for connection failures and for non-success
                // HTTP statuses such as 404. Both lead to false in the catch.
                myWebResponse = myWebRequest.GetResponse();
                System.IO.Stream responseStream = myWebResponse.GetResponseStream();

                System.Text.Encoding responseEncoding = System.Text.Encoding.GetEncoding("utf-8");

                System.IO.StreamReader readStream = new System.IO.StreamReader(responseStream, responseEncoding);

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (myWebResponse != null)
                {
                    // The finally block closes the response on both the true and false paths.
                    myWebResponse.Close();
                }
            }
        }

        /// <summary>
        /// Keeps the last path segment of the old URL and prefixes it with the new server and
        /// virtual directory. The result goes back through the ref argument, and the method returns
        /// whether that worked.
        /// </summary>
        private bool SetWebServiceAddress(string webServerName, string webServices, ref string webServiceName)
        {
            bool returnValue = false;
            string webServiceFullName;
            int length;
            int webServiceNameindex;

            try
            {
                webServiceNameindex = webServiceName.LastIndexOf("/");
                length = webServiceName.Trim().Length;
                webServiceFullName = webServiceName.Substring(webServiceNameindex + 1, length - 1 - webServiceNameindex);

                webServiceName = "http://" + webServerName + "/" + webServices + "/" + webServiceFullName;

                returnValue = true;
            }
            catch
            {
                // Any exception, such as a null old value, yields false and leaves webServiceName
                // unchanged.
                returnValue = false;
            }
            return returnValue;
        }
	}

    /// <summary>
    /// Root object that XmlSerializer writes to CompanyList.xml. It holds the database folder, a
    /// name prefix and the list of companies.
    /// </summary>
    [Serializable()]
    public class FocusERP
    {
        public string DataBasePath { get; set; }

        public string DatabaseInitial { get; set; }

        public Company[] Company { get; set; }
    }

    /// <summary>
    /// One company entry in the list file, with its id, name and per-company detail records.
    /// </summary>
    [Serializable()]
    public class Company
    {
        public int CompanyId { get; set; }

        public string Name { get; set; }

        public CompanyDetails[] CompanyDetails { get; set; }
    }

    /// <summary>
    /// Detail record nested under a Company, serialized as an element per property by
    /// XmlSerializer.
    /// </summary>
    [Serializable()]
    public class CompanyDetails
    {
        public string CompanyCode { get; set; }

        public int FiscalPeriod { get; set; }

        public bool HideCompany { get; set; }

        public byte ModulesImplemented { get; set; }

        public int YearId { get; set; }
    }
}
