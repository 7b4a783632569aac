using GenLib.Periphery.DataSource;
using GenLib.Utils;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace GenLib.Periphery.Scale
{
	public enum ScaleType
	{
		None = 0,
		VishayPM1800 = 1,
		SystecIT1 = 2,
	}

	/// <summary>
	/// Base of the scale drivers. Text lines from the data provider go to ParseTextPayload and
	/// binary data to ParseBinaryPayload; the drivers raise WeightUpdated through OnWeightUpdated.
	/// </summary>
	public abstract class ScaleDevice
	{
		/// <summary>
		/// CR LF, the usual end of a command or reply.
		/// </summary>
		protected static readonly char[] LineDelimiter = new[] { '\r', '\n' };

		/// <summary>
		/// How long Send(string) waits for the scale's reply.
		/// </summary>
		private const int ReplyTimeoutInMs = 1000;

		private readonly object m_replyLock = new object();
		private int m_receivedLineCount;
		private string m_lastReceivedLine;

		protected ScaleDevice(DataProvider dataProvider, string name)
		{
			DataProvider = dataProvider;
			Name = name;
			dataProvider.TextLineReceived += OnTextLineReceived;
			dataProvider.BinaryDataReady += OnBinaryDataReady;
		}

		public event EventHandler<WeightUpdatedEventArgs> WeightUpdated;

		public DataProvider DataProvider { get; private set; }
		public string Name { get; private set; }
		public ScaleType ScaleType { get; protected set; }
		public bool IsUnderbodyScale { get; protected set; }

		public PeripheryDeviceStatus Status
		{
			get { return DataProvider.IsOpen ? PeripheryDeviceStatus.Connected : PeripheryDeviceStatus.NotConnected; }
		}

		public string LineSeparator
		{
			get { return DataProvider.LineSeparator; }
			set { DataProvider.LineSeparator = value; }
		}

		public DataProvider.ModeOfLineSeparation LineSeparationMode
		{
			get { return DataProvider.LineSeparationMode; }
			set { DataProvider.LineSeparationMode = value; }
		}

		public bool StripLineSeparator
		{
			get { return DataProvider.StripLineSeparator; }
			set { DataProvider.StripLineSeparator = value; }
		}

		/// <summary>
		/// Opens the connection to the scale. Returns null, or an error message.
		/// </summary>
		public string Open()
		{
			string error = DataProvider.Open();
			if (error != null) return error;
			OnPortOpened();
			return null;
		}

		/// <summary>
		/// Closes the connection to the scale. Returns null, or an error message.
		/// </summary>
		public string Close()
		{
			OnPortClosing();
			return DataProvider.Close();
		}

		protected virtual void OnPortOpened()
		{
			RaiseInternalLog("Port opened.");
		}

		protected virtual void OnPortClosing()
		{
			RaiseInternalLog("Port closing.");
		}

		protected virtual bool ParseTextPayload(string payload, out string failReason)
		{
			failReason = "Text data is not expected from this scale.";
			return false;
		}

		protected virtual bool ParseBinaryPayload(BinaryDataReadyEventArgs args, out string failReason)
		{
			args.LengthParsed = args.Data.Length;
			failReason = "Binary data is not expected from this scale.";
			return false;
		}

		protected virtual void OnWeightUpdated(WeightUpdatedEventArgs eventArgs)
		{
			WeightUpdated?.Invoke(this, eventArgs);
		}

		/// <summary>
		/// Writes the text and waits for the next line that the scale sends. Returns that line, or
		/// null when none came in time or the text could not be sent.
		/// </summary>
		public string Send(string text)
		{
			lock (m_replyLock)
			{
				int linesBefore = m_receivedLineCount;
				try
				{
					Send(Encoding.ASCII.GetBytes(text));
				}
				catch (Exception ex) when (ex is InvalidOperationException || ex is IOException)
				{
					RaiseInternalLog(string.Format("Send failed: {0}", ex.Message));
					return null;
				}

				DateTime deadline = DateTime.UtcNow.AddMilliseconds(ReplyTimeoutInMs);
				while (m_receivedLineCount == linesBefore)
				{
					int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
					if (remaining <= 0 || !Monitor.Wait(m_replyLock, remaining)) return null;
				}
				return m_lastReceivedLine;
			}
		}

		public void Send(byte[] data)
		{
			DataProvider.Send(data);
		}

		protected void VerboseLogOutput(string title, byte[] data)
		{
			VerboseLogOutput(string.Format("{0}: {1}", title, string.Join(" ", data.Select(b => b.ToString("X2")))));
		}

		protected void VerboseLogOutput(string text)
		{
			Logger.Debug(Name, text);
		}

		protected void RaiseInternalLog(string text)
		{
			Logger.Info(Name, text);
		}

		private void OnTextLineReceived(object sender, string line)
		{
			string failReason;
			try
			{
				if (ParseTextPayload(line, out failReason) == false)
				{
					Logger.Warn(Name, string.Format("Failed to parse \"{0}\": {1}", line, failReason));
				}
			}
			catch (Exception ex)
			{
				Logger.Error(Name, string.Format("Error while parsing \"{0}\": {1}", line, ex.Message));
			}

			// The waiting Send returns only after the line is handled, so an ACK that the parser
			// sends goes out before the next command.
			lock (m_replyLock)
			{
				m_receivedLineCount++;
				m_lastReceivedLine = line;
				Monitor.PulseAll(m_replyLock);
			}
		}

		private void OnBinaryDataReady(object sender, BinaryDataReadyEventArgs args)
		{
			string failReason;
			try
			{
				if (ParseBinaryPayload(args, out failReason) == false)
				{
					Logger.Warn(Name, string.Format("Failed to parse binary data: {0}", failReason));
				}
			}
			catch (Exception ex)
			{
				args.LengthParsed = args.Data.Length;
				Logger.Error(Name, string.Format("Error while parsing binary data: {0}", ex.Message));
			}
		}
	}
}
