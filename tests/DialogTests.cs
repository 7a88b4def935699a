/*
 * Drives the two database dialogs through scripted window sequences: each Gui step waits for a
 * visible form with the given title and acts on it, and gui.Seen records the titles in the order
 * they were met. The login test starts SqlServer.exe under mono and waits for its first output
 * line before showing frmDBUserInfo, so port 1433 is already listening when the server list is
 * built and the login is tried.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MiddleTierConfig.Tests
{
	public class DialogTests
	{
		/// <summary>
		/// Each control is found by name at any depth, and Single throws unless exactly one control
		/// has that name.
		/// </summary>
		private static void Fill(Form form, string server, string userId, string password)
		{
			Gui.Find<ComboBox>(form, "cmbServer").Text = server;
			Gui.Find<TextBox>(form, "txtUserID").Text = userId;
			Gui.Find<TextBox>(form, "txtUserPwd").Text = password;
			Gui.Click(form, "btnDone");
		}

		[Fact]
		public void LoginIsCheckedAgainstTheServerAndAWrongPasswordIsCleared()
		{
			string server = Path.Combine(Path.GetDirectoryName(typeof(DialogTests).Assembly.Location), "SqlServer.exe");
			// The password argument is quoted with a space on each side, so the server expects "
			// secret " with those spaces, and the second Fill succeeds only if the dialog sends
			// that text unchanged.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + server + "\" admin \" secret \"") { UseShellExecute = false, RedirectStandardOutput = true };
			using (Process sqlServer = Process.Start(start))
			{
				try
				{
					// Blocks until the server prints its listening line.
					sqlServer.StandardOutput.ReadLine();
					List<string> listed = new List<string>();
					string passwordAfterRefusal = null;
					DialogResult result;
					using (frmDBUserInfo dialog = new frmDBUserInfo())
					using (Gui gui = new Gui()
						.On("Database User Details", form =>
						{
							ComboBox servers = Gui.Find<ComboBox>(form, "cmbServer");
							servers.DroppedDown = true;
							listed.AddRange(servers.Items.Cast<string>());
							servers.DroppedDown = false;
							// The wrong password must be refused, which the steps expect as an
							// "Error Message" box followed by the details dialog again.
							Fill(form, "(local)", "admin", "wrong");
						})
						.On("Error Message", Gui.Answer(DialogResult.OK))
						.On("Database User Details", form =>
						{
							// Read before the second Fill, so it holds what the dialog left in the
							// password box after the refusal; the assertion expects it empty.
							passwordAfterRefusal = Gui.Find<TextBox>(form, "txtUserPwd").Text;
							Fill(form, "(local)", "admin", " secret ");
						}))
					{
						result = dialog.ShowDialog();
						Assert.Equal(new[] { "Database User Details", "Error Message", "Database User Details" }, gui.Seen);
					}

					Assert.Equal(new[] { "(local)" }, listed);
					Assert.Equal("", passwordAfterRefusal);
					Assert.Equal(DialogResult.OK, result);
				}
				finally
				{
					// In finally so the server process ends even when an assertion fails; its
					// accept loop never exits on its own.
					sqlServer.Kill();
				}
			}
		}

		[Fact]
		public void EmptyServerOrUserIdIsRefused()
		{
			// An empty server and then an empty user ID each bring a "Missing Information" box and
			// then the details dialog back; the fifth step cancels, so five titles are seen.
			using (frmDBUserInfo dialog = new frmDBUserInfo())
			using (Gui gui = new Gui()
				.On("Database User Details", form => Fill(form, "", "sa", ""))
				.On("Missing Information", Gui.Answer(DialogResult.OK))
				.On("Database User Details", form => Fill(form, "(local)", "", ""))
				.On("Missing Information", Gui.Answer(DialogResult.OK))
				.On("Database User Details", Gui.Answer(DialogResult.Cancel)))
			{
				Assert.Equal(DialogResult.Cancel, dialog.ShowDialog());
				Assert.Equal(5, gui.Seen.Count);
			}
		}

		[Fact]
		public void EmptyOrUnusablePathIsRefusedAndOnlyANewFolderIsDeletedOnNo()
		{
			// A random name under the temp folder that does not exist yet, so the dialog has to
			// ask before creating it.
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			// GetTempFileName creates an empty file, so this path names a file rather than a
			// folder.
			string file = Path.GetTempFileName();
			string kept = Path.Combine(Directory.CreateDirectory(folder + "_old").FullName, "kept.mdf");
			File.WriteAllText(kept, "");
			// The second and eighth steps answer message boxes that carry the dialog's own title,
			// the refusals of the empty path and of the file path; Gui picks the last visible form
			// with a matching title, so the box over the dialog is the one answered.
			using (frmDbPath dialog = new frmDbPath())
			using (Gui gui = new Gui()
				.On("Select Database path", form => Gui.Click(form, "btnOk"))
				.On("Select Database path", Gui.Answer(DialogResult.OK))
				.On("Select Database path", form =>
				{
					dialog.txtFolderPath.Text = folder;
					Gui.Click(form, "btnOk");
				})
				.On("Directory Confirmation", Gui.Answer(DialogResult.No))
				.On("Select Database path", form =>
				{
					dialog.txtFolderPath.Text = folder + " old";
					Gui.Click(form, "btnOk");
				})
				.On("Directory Confirmation", Gui.Answer(DialogResult.No))
				.On("Select Database path", form =>
				{
					dialog.txtFolderPath.Text = file;
					Gui.Click(form, "btnOk");
				})
				.On("Select Database path", Gui.Answer(DialogResult.OK))
				.On("Select Database path", Gui.Answer(DialogResult.Cancel)))
			{
				Assert.Equal(DialogResult.Cancel, dialog.ShowDialog());
				Assert.Equal(9, gui.Seen.Count);
			}
			// Answering No must remove the folder the dialog created.
			Assert.False(Directory.Exists(folder));
			Assert.True(File.Exists(kept));
			Directory.Delete(folder + "_old", true);
			File.Delete(file);
		}
	}
}
