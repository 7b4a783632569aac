/*
 * Polls a scale over a line-based text link and turns each semicolon-separated reply into a net
 * weight event. Opening the port starts a timer that sends the read-net-weight command at once and
 * then every Settings.ReadDataInvervalInMs, and closing the port stops it. ParseTextPayload checks
 * the error code, the field count and the status, then reads the weight and unit fields and raises
 * OnWeightUpdated with the motion flag.
 */
using GenLib.Periphery.DataSource;
using GenLib.Periphery.Scale;
using GenLib.Utils;
using System.Threading;

namespace GenLib.Periphery.Scale
{
	public class ScaleSystecIT1 : ScaleDevice
	{
		private static readonly string LogSource = "ScaleSystecIT1";
		private static readonly char _separator = ';';
		/// <summary>
		/// The interval is read only when the timer starts, so a change takes effect on the next
		/// port open.
		/// </summary>
		public ScaleSystecIT1Setting Settings { get; set; } = new ScaleSystecIT1Setting();

		public ScaleSystecIT1(DataProvider provider) : base(provider, "SystecIT1")
		{
			ScaleType = ScaleType.SystecIT1;

			// Each command/reply is terminated by CRLF
			provider.LineSeparator = new string(LineDelimiter);

			Logger.Info(LogSource, "ScaleSystecIT1 instance created.");
		}

		private Timer m_readDataTimer;

		protected override void OnPortOpened()
		{
			base.OnPortOpened();

			StartReadDataTimer();
		}

		protected override void OnPortClosing()
		{
			base.OnPortClosing();

			StopReadDataTimer();
		}

		private void StartReadDataTimer()
		{
			if (m_readDataTimer == null)
			{
				// The timer is created once and reused; later opens only reschedule it.
				m_readDataTimer = new Timer(ReadDataTimerCallback);
			}

			m_readDataTimer.Change(0, Settings.ReadDataInvervalInMs);

			RaiseInternalLog(string.Format("Read weight timer started (interval: {0} ms)", Settings.ReadDataInvervalInMs));
		}

		private void StopReadDataTimer()
		{
			if (m_readDataTimer != null)
			{
				// Passing -1 as both due time and period disables the timer without disposing it,
				// so StartReadDataTimer can reuse it.
				m_readDataTimer.Change(-1, -1);
			}

			RaiseInternalLog("Read weight timer stopped.");
		}

		private void ReadDataTimerCallback(object state)
		{
			// Builds the command "RM;1" followed by CR LF.
			string cmdReadNetWeight = string.Join(_separator.ToString(), new[] { "RM", "1" }) + new string(LineDelimiter);
			Send(cmdReadNetWeight);
		}

		protected override bool ParseTextPayload(string payload, out string failReason)
		{
			failReason = null;
			int index = 0;

			string[] tokens = payload.Split(_separator);
			if (tokens.Length == 0)
			{
				failReason = string.Format("Data has too few fields ({0})", tokens.Length);
			}
			string err = tokens[index].Trim();
			// The error code is checked before the field count, so a short reply with a code other
			// than "00" reports that code.
			if (err != "00")
			{
				failReason = string.Format("Error code is returned: '{0}'", err);
				return false;
			}
			if (tokens.Length < 10)
			{
				failReason = string.Format("Data has too few fields ({0})", tokens.Length);
				return false;
			}

			index++;
			string statusStr = tokens[index].Trim();
			if (statusStr.Length != 2)
			{
				failReason = string.Format("Invalid Scale status '{0}'", statusStr);
				return false;
			}
			// Only the first status character is used, and '1' there means the weight is in
			// motion, as with status "10".
			bool isMotion = statusStr[0] == '1';
			// Fields 2 to 7 are skipped, so weight is field 8 and unit is field 9.
			index++;
			index++;
			index++;
			index++;
			index++;
			index++;
			index++;
			string weightAmountStr = tokens[index].Trim();
			index++;
			string weightUnitStr = tokens[index].Trim();
			WeightData weight;
			// Amount and unit are joined with a space, so "12.5" and "kg" give "12.5 kg".
			if (WeightData.TryParse(weightAmountStr + " " + weightUnitStr, out weight) == false)
			{
				failReason = string.Format("Unable to parse net weight (value: '{0}', unit: '{1}').", weightAmountStr, weightUnitStr);
				return false;
			}
			weight.WeightType = WeightType.Net;

			WeightUpdatedEventArgs eventArgs = new WeightUpdatedEventArgs(weight);
			eventArgs.IsMotion = isMotion;

			OnWeightUpdated(eventArgs);

			return true;
		}
	}
}
