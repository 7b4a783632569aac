/*
 * Turns text frames from a scale into weight events. The constructor sets the provider's line
 * separator to the STX and ETX control characters. ParseTextPayload accepts only 12-character
 * payloads and hands them to ParseFormatB. That method parses the weight from all but the first
 * character, uses the first letter to set the weight type and the stability, load and error flags,
 * and then raises OnWeightUpdated.
 */
using GenLib.Periphery.DataSource;
using GenLib.Periphery.Scale;
using GenLib.Utils;
using System;
using System.IO.Ports;

namespace GenLib.Periphery.Scale
{
	public class ScaleVishayPM1800 : ScaleDevice
	{
		private static readonly string LogSource = "VishayPM1800Scale";

		#region Scale-Specific EventArgs and Enums
		public enum LoadFlags
		{
			Normal,
			Underload,
			Overload
		}

		public class PM1800WeightUpdatedEventArgs : WeightUpdatedEventArgs
		{
			public PM1800WeightUpdatedEventArgs(WeightData weight) : base(weight)
			{
				// ParseFormatB overwrites these defaults in every event it raises.
				IsStable = true;
				LoadFlag = LoadFlags.Normal;
			}

			public bool IsStable { get; set; }
			public LoadFlags LoadFlag { get; set; }
			public bool IsError { get; set; }
		}
		#endregion

		public ScaleVishayPM1800(DataProvider provider) : base(provider, "Vishay PM1800")
		{
			this.ScaleType = ScaleType.VishayPM1800;
			provider.LineSeparator = new string(new[] { '\u0002', '\u0003' });
		}

		protected override bool ParseTextPayload(string payload, out string failReason)
		{
			if (payload.Length == 12)
			{
				return ParseFormatB(payload, out failReason);
			}
			else
			{
				failReason = string.Format("Invalid length ({0})", payload.Length);
				return false;
			}
		}

		private bool ParseFormatB(string payload, out string failReason)
		{
			failReason = string.Empty;

			WeightData weight;
			// The first character is the letter code, so only the remaining 11 characters are
			// parsed as the weight.
			if (WeightData.TryParse(payload.Substring(1), out weight) == false)
			{
				failReason = string.Format("Unable to parse data: \"{0}\"", payload);
				return false;
			}

			// These defaults stand when the letter is none of those listed below, and the event is
			// still raised.
			WeightType weightType = WeightType.Unknown;
			bool isStable = true;
			LoadFlags loadFlag = LoadFlags.Normal;
			bool isError = false;

			// Handle the different letter code prefixes
			switch (payload[0])
			{
				case 'G':   // Gross
					weightType = WeightType.Gross;
					break;

				case 'N':   // Net
					weightType = WeightType.Net;
					break;

				// U, O, M and E leave the type as Unknown, so those events carry no gross or net
				// marking.
				case 'U':   // Under-load
					loadFlag = LoadFlags.Underload;
					break;

				case 'O':   // Over-load
					loadFlag = LoadFlags.Overload;
					break;

				case 'M':   // Unstable
					isStable = false;
					break;

				case 'E':   // Scale fault
					isError = true;
					break;
			}

			weight.WeightType = weightType;
			Logger.Info(LogSource, string.Format("Weight:{0}", weight));
			PM1800WeightUpdatedEventArgs eventArgs = new PM1800WeightUpdatedEventArgs(weight);
			eventArgs.IsStable = isStable;
			eventArgs.LoadFlag = loadFlag;
			eventArgs.IsError = isError;

			OnWeightUpdated(eventArgs);
			return true;
		}
	}
}
