using GenLib.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GenLib.Periphery.DataSource
{
	/// <summary>
	/// Binary data received so far. The parser sets LengthParsed to the number of leading bytes it
	/// has used; those bytes are dropped and the rest is handed on again with the next data.
	/// </summary>
	public class BinaryDataReadyEventArgs : EventArgs
	{
		public readonly byte[] Data;
		public int LengthParsed;

		public BinaryDataReadyEventArgs(byte[] data)
		{
			Data = data;
		}
	}

	/// <summary>
	/// One TCP connection to a device, e.g. a scale behind a serial-to-Ethernet converter. A reader
	/// thread cuts text into lines or collects binary data and hands it on through the events.
	/// </summary>
	public class DataProvider
	{
		private static readonly string LogSource = "DataProvider";

		public enum ModeOfLineSeparation
		{
			/// <summary>
			/// Every character of LineSeparator ends a line; empty lines are dropped.
			/// </summary>
			Characters = 0,
		}

		private readonly string m_host;
		private readonly int m_port;
		private TcpClient m_client;
		private NetworkStream m_stream;
		private Thread m_readerThread;
		private volatile bool m_isOpen;

		public DataProvider(string host, int port)
		{
			m_host = host;
			m_port = port;
		}

		public string LineSeparator { get; set; } = "\r\n";
		public ModeOfLineSeparation LineSeparationMode { get; set; } = ModeOfLineSeparation.Characters;
		public bool StripLineSeparator { get; set; } = true;
		public bool IsBinaryFormat { get; set; }
		public bool IsOpen { get { return m_isOpen; } }

		public event EventHandler<string> TextLineReceived;
		public event EventHandler<BinaryDataReadyEventArgs> BinaryDataReady;

		/// <summary>
		/// Connects and starts the reader thread. Returns null, or an error message.
		/// </summary>
		public string Open()
		{
			if (m_isOpen) return null;
			try
			{
				m_client = new TcpClient();
				m_client.Connect(m_host, m_port);
				m_stream = m_client.GetStream();
			}
			catch (Exception ex)
			{
				m_client.Close();
				string msg = string.Format("Failed to connect to {0}:{1}: {2}", m_host, m_port, ex.Message);
				Logger.Error(LogSource, msg);
				return msg;
			}

			m_isOpen = true;
			m_readerThread = new Thread(ReadLoop) { IsBackground = true, Name = LogSource };
			m_readerThread.Start(m_stream);
			return null;
		}

		/// <summary>
		/// Closes the connection and waits for the reader thread. Returns null, or an error message.
		/// </summary>
		public string Close()
		{
			m_isOpen = false;
			try
			{
				if (m_client != null) m_client.Close();
			}
			catch (Exception ex)
			{
				return string.Format("Failed to close: {0}", ex.Message);
			}
			if (m_readerThread != null && m_readerThread != Thread.CurrentThread) m_readerThread.Join(2000);
			return null;
		}

		public void Send(byte[] data)
		{
			NetworkStream stream = m_stream;
			if (!m_isOpen || stream == null) throw new InvalidOperationException("The connection is not open.");
			stream.Write(data, 0, data.Length);
		}

		private void ReadLoop(object state)
		{
			NetworkStream stream = (NetworkStream)state;
			byte[] chunk = new byte[4096];
			StringBuilder line = new StringBuilder();
			List<byte> binary = new List<byte>();
			try
			{
				int count;
				while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
				{
					if (IsBinaryFormat)
					{
						for (int i = 0; i < count; i++) binary.Add(chunk[i]);
						HandOnBinary(binary);
					}
					else
					{
						for (int i = 0; i < count; i++) HandOnCharacter((char)chunk[i], line);
					}
				}
			}
			catch (IOException) { }
			catch (ObjectDisposedException) { }

			if (m_isOpen) Logger.Warn(LogSource, "The connection was closed by the other side.");
			m_isOpen = false;
		}

		private void HandOnCharacter(char c, StringBuilder line)
		{
			if ((LineSeparator ?? string.Empty).IndexOf(c) < 0)
			{
				line.Append(c);
				return;
			}
			if (line.Length == 0) return;
			if (!StripLineSeparator) line.Append(c);
			string text = line.ToString();
			line.Clear();
			TextLineReceived?.Invoke(this, text);
		}

		private void HandOnBinary(List<byte> buffer)
		{
			BinaryDataReadyEventArgs args = new BinaryDataReadyEventArgs(buffer.ToArray());
			BinaryDataReady?.Invoke(this, args);
			buffer.RemoveRange(0, Math.Max(0, Math.Min(args.LengthParsed, buffer.Count)));
		}
	}
}
