// Stand-in for Microsoft SQL Server, as far as frmDBUserInfo uses it: the login alone.
// Usage: SqlServer.exe USER PASSWORD
// Listens on localhost port 1433, speaks TDS's PRELOGIN and LOGIN7, and accepts a login
// only when its user and password match the arguments; it runs no SQL.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
	static class Program
	{
		const byte PreLogin = 0x12, Login7 = 0x10, Reply = 0x04;
		static string user, password;

		static void Main(string[] args)
		{
			user = args[0];
			password = args[1];
			TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
			listener.Start();
			Console.WriteLine("Listening on localhost port 1433");
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		static void Serve(TcpClient client)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				try
				{
					byte type;
					byte[] payload;
					while ((payload = ReadMessage(stream, out type)) != null)
					{
						if (type == PreLogin)
							Send(stream, PreLoginReply());
						else if (type == Login7)
							Send(stream, LoginReply(payload));
					}
				}
				catch (IOException)
				{
				}
			}
		}

		// Reads the packets of one message (up to the one whose status says it is the last); null at the end of the stream.
		static byte[] ReadMessage(Stream stream, out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (!ReadFully(stream, header))
					return null;
				type = header[0];
				byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadFully(stream, data))
					return null;
				message.Write(data, 0, data.Length);
			} while ((header[1] & 0x01) == 0);
			return message.ToArray();
		}

		static bool ReadFully(Stream stream, byte[] buffer)
		{
			for (int read = 0, n; read < buffer.Length; read += n)
				if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
					return false;
			return true;
		}

		static void Send(Stream stream, byte[] payload)
		{
			int length = payload.Length + 8;
			byte[] header = { Reply, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 };
			stream.Write(header, 0, header.Length);
			stream.Write(payload, 0, payload.Length);
		}

		static byte[] PreLoginReply()
		{
			// Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS, then their data.
			byte[][] options = { new byte[] { 14, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
			MemoryStream table = new MemoryStream(), data = new MemoryStream();
			int offset = options.Length * 5 + 1;
			for (int id = 0; id < options.Length; id++)
			{
				table.Write(new byte[] { (byte)id, (byte)(offset >> 8), (byte)offset, 0, (byte)options[id].Length }, 0, 5);
				data.Write(options[id], 0, options[id].Length);
				offset += options[id].Length;
			}
			table.WriteByte(0xFF);
			data.WriteTo(table);
			return table.ToArray();
		}

		static byte[] LoginReply(byte[] login)
		{
			string loginUser = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 40), BitConverter.ToUInt16(login, 42) * 2);
			byte[] secret = new byte[BitConverter.ToUInt16(login, 46) * 2];
			Array.Copy(login, BitConverter.ToUInt16(login, 44), secret, 0, secret.Length);
			for (int i = 0; i < secret.Length; i++)
			{
				int b = secret[i] ^ 0xA5;
				secret[i] = (byte)(((b << 4) & 0xF0) | (b >> 4));
			}

			MemoryStream reply = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(reply);
			MemoryStream token = new MemoryStream();
			BinaryWriter body = new BinaryWriter(token);
			bool accepted = loginUser == user && Encoding.Unicode.GetString(secret) == password;
			if (accepted)
			{
				body.Write((byte)1);
				body.Write(new byte[] { 0x74, 0, 0, 0x04 });
				WriteBVarChar(body, "SqlServer");
				body.Write(new byte[] { 14, 0, 0, 0 });
				writer.Write((byte)0xAD);
			}
			else
			{
				string message = "Login failed for user '" + loginUser + "'.";
				body.Write(18456);
				body.Write((byte)1);
				body.Write((byte)14);
				body.Write((ushort)message.Length);
				body.Write(Encoding.Unicode.GetBytes(message));
				WriteBVarChar(body, Environment.MachineName);
				WriteBVarChar(body, "");
				body.Write(1);
				writer.Write((byte)0xAA);
			}
			writer.Write((ushort)token.Length);
			writer.Write(token.ToArray());
			// DONE: status (2 for an error), current command, row count.
			writer.Write((byte)0xFD);
			writer.Write((ushort)(accepted ? 0 : 2));
			writer.Write((ushort)0);
			writer.Write(0L);
			return reply.ToArray();
		}

		static void WriteBVarChar(BinaryWriter writer, string text)
		{
			writer.Write((byte)text.Length);
			writer.Write(Encoding.Unicode.GetBytes(text));
		}
	}
}
