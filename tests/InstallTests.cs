/*
 * Runs MiddleTierConfig.Install with the Context that Program.cs builds, inside a fresh temp
 * folder made the current directory, and checks the registry, DbSettings.xml in that folder and
 * the XML files in bin/XMLFiles beside the DLL. The constructor saves DbConfig.xml's text and
 * Dispose writes it back and deletes CompanyList.xml, since every test shares those files. A Gui
 * is created around each Install even with no steps, so a dialog that nobody answers is aborted at
 * its 30-second deadline and the test ends.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MiddleTierConfig.Tests
{
	// Install, given its Context as the start (and Windows Installer) gives it.
	public class InstallTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly string previousFolder = Environment.CurrentDirectory;
		private readonly string dllFolder = Path.GetDirectoryName(typeof(MiddleTierConfig).Assembly.Location);
		private readonly string dbConfig;
		private readonly string dbConfigText;

		public InstallTests()
		{
			Directory.CreateDirectory(folder);
			// The tests look for DbSettings.xml in this folder, so Install has to run with it as
			// the current directory.
			Environment.CurrentDirectory = folder;
			dbConfig = Path.Combine(dllFolder, "bin", "XMLFiles", "DbConfig.xml");
			dbConfigText = File.ReadAllText(dbConfig);
		}

		public void Dispose()
		{
			File.WriteAllText(dbConfig, dbConfigText);
			File.Delete(Path.Combine(dllFolder, "bin", "XMLFiles", "CompanyList.xml"));
			// The working directory is moved back before the delete, so the folder being removed
			// is not the current directory.
			Environment.CurrentDirectory = previousFolder;
			Directory.Delete(folder, true);
		}

		private static MiddleTierConfig Installer(string installationName)
		{
			MiddleTierConfig installer = new MiddleTierConfig();
			installer.Context = new InstallContext();
			installer.Context.Parameters["InstallationName"] = installationName;
			// The integration test expects the DLL's own folder as the recorded virtual dir.
			installer.Context.Parameters["assemblypath"] = typeof(MiddleTierConfig).Assembly.Location;
			return installer;
		}

		private static DataTable Table(string file, string name)
		{
			DataSet dataSet = new DataSet();
			dataSet.ReadXml(file);
			return dataSet.Tables[name];
		}

		private void WriteDbSettings(bool msde, string server, string user, string password, string database)
		{
			// Values are joined into the XML without escaping, so callers must pass text without <
			// or &.
			File.WriteAllText(Path.Combine(folder, "DbSettings.xml"),
				"<DBSettings><DBTable><blnMSDEDatabase>" + msde.ToString().ToLower() + "</blnMSDEDatabase><dbSvr>" + server +
				"</dbSvr><dbUserID>" + user + "</dbUserID><dbUserPwd>" + password + "</dbUserPwd><dbName>" + database + "</dbName></DBTable></DBSettings>");
		}

		[Fact]
		public void IntegrationInstallRecordsTheVirtualDirOnlyAndSkipsTheDatabase()
		{
			// No steps: any dialog shown here would go unanswered until the deadline aborts it.
			using (new Gui())
				Installer("FocusIntegration").Install(new Hashtable());

			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Focus"))
				Assert.Equal(dllFolder, key.GetValue("FocusIntegration Virtual Dir"));
			Assert.False(File.Exists(Path.Combine(folder, "DbSettings.xml")));
			// The integration name must skip the database part entirely: no settings file, and
			// DbConfig.xml unchanged to the byte.
			Assert.Equal(dbConfigText, File.ReadAllText(dbConfig));
		}

		[Fact]
		public void MsdeChosenInTheDialogIsSavedAndWrittenToDbConfig()
		{
			bool userIdEnabled = true;
			using (new Gui().On("Database User Details", form =>
			{
				Gui.Find<CheckBox>(form, "chkMSDE").Checked = true;
				// Read after ticking MSDE, so it shows whether ticking disables the user ID box;
				// the test expects it disabled.
				userIdEnabled = Gui.Find<TextBox>(form, "txtUserID").Enabled;
				Gui.Find<ComboBox>(form, "cmbServer").Text = "msde-server";
				Gui.Click(form, "btnDone");
			}))
				Installer("Web").Install(new Hashtable());

			Assert.False(userIdEnabled);
			DataRow settings = Table(Path.Combine(folder, "DbSettings.xml"), "DBTable").Rows[0];
			Assert.Equal("true", settings["blnMSDEDatabase"]);
			Assert.Equal("msde-server", settings["dbSvr"]);
			Assert.Equal("P", Table(dbConfig, "CurrentInstanceType").Rows[0][0]);
			Assert.Equal("D", Table(dbConfig, "CurrentSQLServerType").Rows[0][0]);
			// The second ConnectionParams row must hold the chosen server and the database name
			// Focus8.
			Assert.Equal(new object[] { "msde-server", "Focus8" }, Table(dbConfig, "ConnectionParams").Rows[1].ItemArray);
		}

		[Fact]
		public void SavedSqlLoginIsReusedWithoutAsking()
		{
			// Settings saved before Install, so it must take the SQL login from them; the empty
			// Gui fails the test if a login dialog appears.
			WriteDbSettings(false, "db-host", "admin", "pw1", "Sales");

			using (new Gui())
				Installer("Web").Install(new Hashtable());

			DataRow database = Table(dbConfig, "Database").Rows[0];
			Assert.Equal("db-host", database["Data_Source"]);
			Assert.Equal("Sales", database["Initial_Catalog"]);
			Assert.Equal("admin", database["User_Id"]);
			Assert.Equal("pw1", database["Password"]);
		}

		[Fact]
		public void MasterServicesInstallAsksForTheDatabasePathAndWritesTheCompanyList()
		{
			WriteDbSettings(false, "(local)", "sa", "", "Focus8");
			string databasePath = Path.Combine(folder, "Databases");
			using (new Gui()
				.On("Select Database path", form =>
				{
					Gui.Find<TextBox>(form, "txtFolderPath").Text = databasePath;
					Gui.Click(form, "btnOk");
				})
				.On("Directory Confirmation", Gui.Answer(DialogResult.Yes)))
				Installer("Focus.MasterServices.Web").Install(new Hashtable());

			Assert.True(Directory.Exists(databasePath));
			DataRow companyList = Table(Path.Combine(dllFolder, "bin", "XMLFiles", "CompanyList.xml"), "FocusERP").Rows[0];
			// The stored path is the typed path with a trailing backslash added.
			Assert.Equal(databasePath + "\\", companyList["DataBasePath"]);
			Assert.Equal("Focus8", companyList["DatabaseInitial"]);
		}

		[Fact]
		public void CancelConfirmedInTheDialogFailsTheInstallAndRollsBack()
		{
			MiddleTierConfig installer = Installer("Web");
			// The same dictionary goes to Install and Rollback, as in Program.cs, so Rollback sees
			// what Install recorded.
			IDictionary state = new Hashtable();
			// Cancel brings a confirmation box, and answering Yes must make Install throw
			// InstallException.
			using (new Gui()
				.On("Database User Details", form => Gui.Click(form, "btnCancel"))
				.On("ARMS Database Configuration Confirmation", Gui.Answer(DialogResult.Yes)))
				Assert.Throws<InstallException>(() => installer.Install(state));

			installer.Rollback(state);
			// After Rollback no settings file remains and DbConfig.xml is back to its saved text.
			Assert.False(File.Exists(Path.Combine(folder, "DbSettings.xml")));
			Assert.Equal(dbConfigText, File.ReadAllText(dbConfig));
		}
	}
}
