using GenLib.Periphery.DataSource;
using System;
using System.Threading;

namespace GenLib.Periphery.Scale
{
	/// <summary>
	/// This class can be used with Bilanciai D400 scale.
	/// </summary>
	public class ScaleBilanciaiD400 : ScaleDevice
	{
		private static readonly string LogSource = "ScaleBilanciaiD400";

		/// <summary>
		/// Protocol to communicate with scale when strings are sent cyclically from the scale.
		/// </summary>
		public enum ProtocolsForCynclicStrings
		{
			AckNak = 0,
			Cyclic = 1,
			OnRequest = 2,
		}

		/// <summary>
		/// Format of data that we receive from scale.
		/// When set to Auto, we try to guess the format by checking length of the data.
		/// </summary>
		public enum FormatOfString
		{
			AutoDetect = 0,
			CbString = 1,
			ExtendedString = 2,
			Mpp = 3,
		}

		/// <summary>
		/// Type of MPP reply.
		/// </summary>
		public enum TypeOfMppReply
		{
			AutoDetect = 0,
			Standard = 1,
			TerminalNumber = 2,
			SerialNumber = 3,
		}

		/// <summary>
		/// Represents an MPP scale status
		/// </summary>
		public enum MppScaleStatus
		{
			Normal = 0,
			WeightNotStable = 1,
			WeightNotValid = 2,
			MemorisationError = 3,
			NoData = 4
		}

		/// <summary>
		/// Represents arguments of a weight update event with MPP.
		/// </summary>
		public class MppWeightEventArgs : WeightUpdatedEventArgs
		{
			public readonly TypeOfMppReply ReplyType;
			public string MppIdCode;

			// If the ReplyType is NOT TerminalNumber, then this field is empty; otherwise, it is set to the 3-character terminal number.
			public string MppTerminalNumber;

			// If the ReplyType is NOT SerialNumber, then this field is empty; otherwise, it is set to the 8-character scale number (The 9th character is always '0').
			public string MppSerialNumber;

			// Scale Status	
			public MppScaleStatus ScaleStatus;

			// Construct an empty instance
			internal MppWeightEventArgs(TypeOfMppReply replyType) : this(WeightData.Zero, replyType, MppScaleStatus.Normal)
			{
			}

			/// <summary>
			/// Construct an instance with weight and MPP data
			/// </summary>
			public MppWeightEventArgs(WeightData weight, TypeOfMppReply replyType, MppScaleStatus status) : base(weight)
			{
				this.ReplyType = replyType;
				this.ScaleStatus = status;
			}
		}

		/// <summary>
		/// Represents arguments of a weight update event with extended string.
		/// </summary>
		public class ExtendedStringWeightEventArgs : WeightUpdatedEventArgs
		{
			public readonly WeightData TareWeight;

			public ExtendedStringWeightEventArgs(WeightData weight, WeightData tareWeight) : base(weight)
			{
				this.TareWeight = tareWeight;
			}
		}

		/// <summary>
		/// Only forced to AckNak by the StringFormat setter when the format becomes Mpp; any other
		/// format leaves whatever was set before.
		/// </summary>
		private ProtocolsForCynclicStrings m_protocol;
		private FormatOfString m_stringFormat = FormatOfString.Mpp;
		private TypeOfMppReply m_mppReplyType = TypeOfMppReply.Standard;
		/// <summary>
		/// Read only when the port opens, so changing it while connected does not start or stop the
		/// poll timer until the next open.
		/// </summary>
		private bool m_retrieveMppDataAutomatically = true;
		private bool m_retrieveMppDataRepeatedly;
		private bool m_clearMppBeforeRetrieve = true;
		private int m_retrieveMppDataIntervalInMs = 500;
		/// <summary>
		/// Single-byte ACK (6) and NAK (21) control characters sent back to the scale.
		/// </summary>
		private byte[] _ackMessage = new byte[] { 6 };
		private byte[] _nakMessage = new byte[] { 21 };

		public ScaleBilanciaiD400(DataProvider dataProvider) : base(dataProvider, "Bilanciai D400")
		{
			// Assigned through the property rather than the field so the line separator setup and
			// the AckNak protocol are applied on construction.
			StringFormat = FormatOfString.Mpp;
		}

		public ProtocolsForCynclicStrings Protocol
		{
			get { return m_protocol; }
			set { m_protocol = value; }
		}

		/// <summary>
		/// Set the format of data to decode. The ASCII format of the data string must be set in menu F15.
		/// </summary>
		public FormatOfString StringFormat
		{
			get { return m_stringFormat; }
			set
			{
				m_stringFormat = value;
				// These parameters must be adusted according to settings in scale.
				LineSeparator = "\n\r";
				LineSeparationMode = DataProvider.ModeOfLineSeparation.Characters;
				StripLineSeparator = true;

				// Special rule to determine protocol when format is MPP
				// When set format to MPP (3): set the protocol to Ack-Nak (0) automatically.
				// Because when in MPP, device must not be set to cyclic mode!
				if (m_stringFormat == FormatOfString.Mpp)
				{
					Protocol = ProtocolsForCynclicStrings.AckNak;
				}
			}
		}

		/// <summary>
		/// Set when MPP (menu F15: type 7) for standard string is being used.
		/// </summary>
		public TypeOfMppReply MppReplyType
		{
			get { return m_mppReplyType; }
			set { m_mppReplyType = value; }
		}

		/// <summary>
		/// When true, we automatically start to retrieve data after connecting to the scale.
		/// </summary>
		public bool RetrieveMppDataAutomatically
		{
			get { return m_retrieveMppDataAutomatically; }
			set { m_retrieveMppDataAutomatically = value; }
		}

		/// <summary>
		/// Starts or stops polling from the RetrieveMppDataAutomatically flag; called on every port
		/// open.
		/// </summary>
		private void UpdateMppDataTimer()
		{
			if (m_retrieveMppDataAutomatically)
			{
				StartMppDataTimer();
			}
			else
			{
				StopMppDataTimer();
			}
		}

		/// <summary>
		/// When true, we automatically repeatedly requests to retrieve data at a given interval.
		/// </summary>
		public bool RetrieveMppDataRepeatedly
		{
			get { return m_retrieveMppDataRepeatedly; }
			set { m_retrieveMppDataRepeatedly = value; }
		}

		/// <summary>
		/// When enabled, we send command "MC" to clear weight data in scale before retrieving new data.
		/// </summary>
		public bool ClearMppBeforeRetrieve
		{
			get { return m_clearMppBeforeRetrieve; }
			set { m_clearMppBeforeRetrieve = value; }
		}

		/// <summary>
		/// When in MPP mode and RetrieveDataAutomatically and RetrieveDataRepeatedly, this is how frequently we send request to retrieve weight data.
		/// </summary>
		public int RetrieveMppDataIntervalInMs
		{
			get { return m_retrieveMppDataIntervalInMs; }

			set
			{
				m_retrieveMppDataIntervalInMs = value;
				// Values below 500 ms are raised to 500, e.g. 200 becomes 500, which also leaves
				// room for the 500 ms pause after "MC".
				if (m_retrieveMppDataIntervalInMs < 500) m_retrieveMppDataIntervalInMs = 500;
			}
		}

		protected override void OnPortOpened()
		{
			base.OnPortOpened();
			UpdateMppDataTimer();
		}

		protected override void OnPortClosing()
		{
			base.OnPortClosing();
			StopMppDataTimer();
		}

		private Timer m_retrieveMppDataTimer;
		private int m_mppRequestRunning;

		private void StartMppDataTimer()
		{
			if (m_retrieveMppDataTimer == null)
			{
				m_retrieveMppDataTimer = new Timer(OnRetrieveMppDataTimerCallback);
			}

			// Due time 0 fires the first request at once, then repeats every interval until the
			// timer is changed again.
			m_retrieveMppDataTimer.Change(0, m_retrieveMppDataIntervalInMs);
		}

		private void StopMppDataTimer()
		{
			if (m_retrieveMppDataTimer != null)
			{
				// Infinite due time and period suspend the timer without disposing it, so
				// StartMppDataTimer can reuse it.
				m_retrieveMppDataTimer.Change(-1, -1);
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread. In one-shot mode the timer is stopped before the request
		/// is sent, so exactly one "MP" goes out per start.
		/// </summary>
		private void OnRetrieveMppDataTimerCallback(object state)
		{
			if (Status == PeripheryDeviceStatus.Connected)
			{
				if (StringFormat == FormatOfString.Mpp || StringFormat == FormatOfString.AutoDetect)
				{
					if (RetrieveMppDataRepeatedly == false)
					{
						Utils.Log.Add("Stopping timer because RetrieveMppDataRepeatedly is false.", LogSource);
						StopMppDataTimer();
					}

					// A tick that comes while the last request still runs is skipped, so requests
					// never overlap on the port.
					if (Interlocked.Exchange(ref m_mppRequestRunning, 1) == 1) return;
					try
					{
						RequestMppMemorisedWeight();
					}
					finally
					{
						Interlocked.Exchange(ref m_mppRequestRunning, 0);
					}
				}
			}
		}

		protected override bool ParseTextPayload(string payload, out string failReason)
		{
			failReason = null;

			Utils.Log.Add(string.Format("Parsing:\"{0}\"", payload), LogSource);

			// Special case for calibration request reply.
			if (payload.Equals("OK", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			FormatOfString formatIsActually = StringFormat;
			switch (formatIsActually)
			{
				case FormatOfString.AutoDetect:
					// Lengths not listed leave the format as AutoDetect, which falls through to
					// "Unknown string format." Payload lengths 22, 25 and 30 match the three MPP
					// reply layouts.
					switch (payload.Length)
					{
						case 7: formatIsActually = FormatOfString.CbString; break;
						case 28: formatIsActually = FormatOfString.ExtendedString; break;
						case 22: formatIsActually = FormatOfString.Mpp; break;
						case 25: formatIsActually = FormatOfString.Mpp; break;
						case 30: formatIsActually = FormatOfString.Mpp; break;
					}
					break;
			}

			switch (formatIsActually)
			{
				case FormatOfString.Mpp:
					return ParseMppFormat(payload, out failReason);

				case FormatOfString.CbString:
					return ParseCbStringFormat(payload, out failReason);

				case FormatOfString.ExtendedString:
					return ParseExtendedStringFormat(payload, out failReason);
			}

			failReason = "Unknown string format.";
			return false;
		}

		// Parse C/B string format
		private bool ParseCbStringFormat(string payload, out string failReason)
		{
			failReason = null;

			if (payload.Length != 7)
			{
				failReason = "Invalid string length";
				return false;
			}

			// Index 0 is skipped; index 1 is the status character and is read but not used;
			// indices 2 to 6 hold the five-digit weight.
			string statusCode = payload.Substring(1, 1);
			string weightText = payload.Substring(2, 5);

			// Parse weight
			WeightData weight = default(WeightData);
			float weightAmount;
			if (WeightData.TryParseWeightAmount(weightText, out weightAmount) == false)
			{
				failReason = string.Format("Failed to parse net weight: \"{0}\"", weightText);
				return false;
			}

			// The C/B string has no unit field, so the unit stays at the WeightData default.
			weight.Amount = weightAmount;
			weight.WeightType = WeightType.Net;

			OnWeightUpdated(new WeightUpdatedEventArgs(weight));

			return true;
		}

		// Parse extended string format
		private bool ParseExtendedStringFormat(string payload, out string failReason)
		{
			failReason = null;

			if (payload.Length != 28)
			{
				failReason = "Invalid string length";
				return false;
			}

			// Parse UOM
			string uomText = payload.Substring(21, 2);
			UnitOfMessure uom;
			if (WeightData.TryParseUnitOfMeasurement(uomText, out uom) == false)
			{
				failReason = string.Format("Failed to parse UOM: \"{0}\"", uomText);
				return false;
			}

			string weightText = payload.Substring(2, 9);

			// Parse net weight
			float weightAmount;
			if (WeightData.TryParseWeightAmount(weightText, out weightAmount) == false)
			{
				failReason = string.Format("Failed to parse net weight: \"{0}\"", weightText);
				return false;
			}

			WeightData netWeight = new WeightData(weightAmount, uom);
			netWeight.WeightType = WeightType.Net;

			// Parse tare weight
			weightText = payload.Substring(11, 9);
			if (WeightData.TryParseWeightAmount(weightText, out weightAmount) == false)
			{
				failReason = string.Format("Failed to parse tare weight: \"{0}\"", weightText);
				return false;
			}

			WeightData tareWeight = new WeightData(weightAmount, uom);
			tareWeight.WeightType = WeightType.Tare;

			OnWeightUpdated(new ExtendedStringWeightEventArgs(netWeight, tareWeight));

			return true;
		}

		// Parses string in MPP format. If Standard number is:
		// reply without fabrication number (e.g.: [STX] NA 3328 t [ETX]):	7+ 15 or 12 + 3 characters
		// reply with complete fabrication number (e.g.: [STX] NB 100012345 3328 t [ETX]):		7+ 15 + 8 or 12 + 3 + 8 or 15 + 8 characters
		// reply with three-character terminal number (e.g.: [STX] NC 001 3328 t [ETX]):		7 + 15 + 3 or 12 + 3 + 3 or 15 + 3 characters
		private bool ParseMppFormat(string payload, out string failReason)
		{
			failReason = null;

			// Takes the configured reply type even when AutoDetect resolves a concrete type inside
			// ParseMppWeight.
			MppWeightEventArgs eventArgs = new MppWeightEventArgs(MppReplyType);

			// "NP" means nothing is memorised; the event carries a zero weight with NoData status
			// and is still acknowledged.
			if (payload.Equals("NP", StringComparison.OrdinalIgnoreCase))
			{
				eventArgs.ScaleStatus = MppScaleStatus.NoData;
				eventArgs.Weight.WeightType = WeightType.Unknown;
			}
			else
			{
				if (ParseMppWeight(payload, eventArgs, ref failReason) == false) return false;
			}

			// MPP always gets an ACK regardless of Protocol. A payload that fails to parse is
			// neither acknowledged nor reported.
			if (Protocol == ProtocolsForCynclicStrings.AckNak || StringFormat == FormatOfString.Mpp)
			{
				SendAck();
			}

			OnWeightUpdated(eventArgs);

			return true;
		}

		// Parses weight in MPP strig format.
		private bool ParseMppWeight(string payload, MppWeightEventArgs args, ref string failReason)
		{
			int offset = 0;
			bool failed = false;

			TypeOfMppReply replyType = MppReplyType;
			switch (replyType)
			{
				case TypeOfMppReply.AutoDetect:
					if (payload.Length == 22)
					{
						replyType = TypeOfMppReply.Standard;
					}
					else if (payload.Length == 25)
					{
						replyType = TypeOfMppReply.TerminalNumber;
					}
					else if (payload.Length == 30)
					{
						replyType = TypeOfMppReply.SerialNumber;
					}
					else
					{
						failReason = string.Format("Invalid data length: {0}", payload.Length);
						return false;
					}
					break;
			}

			switch (replyType)
			{
				case TypeOfMppReply.Standard:
					if (payload.Length < 22) failed = true;
					break;
				case TypeOfMppReply.TerminalNumber:
					if (payload.Length < 25)
					{
						failed = true;
					}
					else
					{
						args.MppTerminalNumber = payload.Substring(3, 3);

						// Offset shifts every later field past the terminal number (3) or serial
						// number (8). For example, with a terminal number the status starts at 6
						// and the weight at 13.
						offset = 3;
					}
					break;
				case TypeOfMppReply.SerialNumber:
					if (payload.Length < 30)
					{
						failed = true;
					}
					else
					{
						args.MppSerialNumber = payload.Substring(3, 8);

						offset = 8;
					}
					break;
			}

			if (failed)
			{
				failReason = string.Format("String too shor: {0}.", payload.Length);
				return false;
			}

			// Field layout after the 3-character prefix: status 7, weight 8, unit 2, flag 2,
			// giving 3+7+8+2+2 = 22 for Standard, 25 with a terminal number and 30 with a serial
			// number.
			string statusStr = payload.Substring(0 + 3 + offset, 7).Trim();
			string weightStr = payload.Substring(0 + 3 + 7 + offset, 8).Trim();
			string uomStr = payload.Substring(0 + 3 + 7 + 8 + offset, 2).Trim();
			// Extracted but not evaluated.
			string hasDataStr = payload.Substring(0 + 3 + 7 + 8 + 2 + offset, 2);

			MppScaleStatus scaleStatus = MppScaleStatus.Normal;

			// Stability and validity of data.
			if (statusStr.Equals("NO STAB", StringComparison.OrdinalIgnoreCase))
			{
				scaleStatus = MppScaleStatus.WeightNotStable;
			}
			else if (statusStr.Equals("NO VAL", StringComparison.OrdinalIgnoreCase))
			{
				scaleStatus = MppScaleStatus.WeightNotValid;
			}
			else if (statusStr.Equals("ERRMEM", StringComparison.OrdinalIgnoreCase))
			{
				scaleStatus = MppScaleStatus.MemorisationError;
			}
			else
			{
				scaleStatus = MppScaleStatus.Normal;
			}

			string idCode = string.Empty;

			// No value if weight is not stable or valid.
			if (scaleStatus == MppScaleStatus.Normal)
			{
				// For a normal reading the 7-character status field holds the ID code instead of a
				// status word.
				idCode = statusStr;
			}

			args.ScaleStatus = scaleStatus;
			args.MppIdCode = idCode;

			// Weight value	
			float amount;
			if (WeightData.TryParseWeightAmount(weightStr, out amount) == false)
			{
				failReason = string.Format("Failed to parse weight: \"{0}\"", weightStr);
				return false;
			}

			UnitOfMessure uom;
			if (WeightData.TryParseUnitOfMeasurement(uomStr, out uom) == false)
			{
				failReason = string.Format("Failed to parse UOM: \"{0}\"", uomStr);
				return false;
			}

			// A new WeightData replaces the one on args, so the weight type keeps the WeightData
			// default.
			args.Weight = new WeightData(amount, uom);

			return true;
		}

		private void SendAck()
		{
			Send(_ackMessage);
		}

		private void SendNak()
		{
			Send(_nakMessage);
		}

		/// <summary>
		/// Sends a command and waits for reply.
		/// </summary>
		public string RequestMppMemorisedWeight()
		{
			if (ClearMppBeforeRetrieve == true)
			{
				Utils.Log.Add("ClearMppBeforeRetrieve is true.", LogSource);
				ClearMppMemorisedWeight();
				Thread.Sleep(500);
			}

			Utils.Log.Add("Sending \"MP\\r\"", LogSource);
			return Send("MP\r");
		}

		public string ClearMppMemorisedWeight()
		{
			Utils.Log.Add("Sending \"MC\\r\"", LogSource);
			return Send("MC\r");
		}
	}
}
