// Stand-in for SQL-DMO (the COM interop Interop.SQLDMO), which does not exist here.
// Only what frmDBUserInfo calls: ApplicationClass.ListAvailableSQLServers() and NameList.
// It lists "(local)" when a SQL Server accepts a TCP connection on localhost port 1433;
// it sends no broadcast, so servers on other machines are not found.
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace SQLDMO
{
	public class ApplicationClass
	{
		public NameList ListAvailableSQLServers()
		{
			List<string> names = new List<string>();
			try
			{
				using (TcpClient client = new TcpClient())
				{
					if (client.ConnectAsync("127.0.0.1", 1433).Wait(1000))
						names.Add("(local)");
				}
			}
			catch (Exception)
			{
			}
			return new NameList(names);
		}
	}

	public class NameList
	{
		private readonly List<string> names;

		internal NameList(List<string> names)
		{
			this.names = names;
		}

		public int Count
		{
			get { return names.Count; }
		}

		// 1-based, as in SQL-DMO.
		public string Item(int index)
		{
			return names[index - 1];
		}
	}
}
