/*
 * Plays the server side of one SMTP session on a background thread: it greets, answers EHLO or
 * HELO, DATA and QUIT, replies 250 to any other command, and stores the message body in Data. The
 * constructor starts listening before the thread starts, so a client can connect as soon as it
 * returns. WaitForData joins the thread for up to ten seconds and returns whatever Data holds,
 * which is null if no DATA arrived.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ExceptionManagementTests
{
	/// <summary>
	/// Takes one message on 127.0.0.1 port 25, speaking just enough SMTP, and keeps its DATA.
	/// </summary>
	public sealed class SmtpListener : IDisposable
	{
		readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 25);
		readonly Thread _thread;
		public string Data;

		public SmtpListener()
		{
			_listener.Start();
			_thread = new Thread(Serve) { IsBackground = true };
			_thread.Start();
		}

		void Serve()
		{
			using (TcpClient client = _listener.AcceptTcpClient())
			using (NetworkStream stream = client.GetStream())
			{
				StreamReader reader = new StreamReader(stream, Encoding.ASCII);
				StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
				writer.WriteLine("220 localhost ready");
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					string command = line.ToUpperInvariant();
					if (command.StartsWith("EHLO") || command.StartsWith("HELO")) writer.WriteLine("250 localhost");
					else if (command.StartsWith("DATA"))
					{
						writer.WriteLine("354 end with .");
						StringBuilder data = new StringBuilder();
						while ((line = reader.ReadLine()) != null && line != ".") data.AppendLine(line);
						Data = data.ToString();
						writer.WriteLine("250 queued");
					}
					else if (command.StartsWith("QUIT")) { writer.WriteLine("221 bye"); break; }
					else writer.WriteLine("250 ok");
				}
			}
		}

		public string WaitForData()
		{
			_thread.Join(10000);
			return Data;
		}

		public void Dispose() { _listener.Stop(); }
	}
}
