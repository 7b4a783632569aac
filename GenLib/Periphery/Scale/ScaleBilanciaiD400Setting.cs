/*
 * Holds the serializable settings for the D400 scale class: its string format, protocol, MPP reply
 * type and MPP polling options. The Description and Category attributes serve editors that read
 * them, and the DefaultValue attributes mark each value's default. The fields start at AckNak,
 * AutoDetect and Mpp, with automatic retrieval on, repeated retrieval off, a 500 ms interval and
 * clear-before-retrieve on. As in the device class, choosing Mpp forces AckNak, and the interval
 * is never below 500 ms.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace GenLib.Periphery.Scale
{
	[Serializable]
	public class ScaleBilanciaiD400Setting
	{
		/// <summary>
		/// Its zero value is AckNak, which matches the DefaultValue on Protocol.
		/// </summary>
		private ScaleBilanciaiD400.ProtocolsForCynclicStrings m_protocol;
		/// <summary>
		/// Its zero value is AutoDetect, whereas the device class's own field starts at Standard.
		/// </summary>
		private ScaleBilanciaiD400.TypeOfMppReply m_mppReplyType;
		private bool m_retrieveMppDataRepeatedly;

		[DefaultValue(ScaleBilanciaiD400.FormatOfString.Mpp)]
		[Description("The data format from scale.")]
		[Category("General")]
		public ScaleBilanciaiD400.FormatOfString StringFormat
		{
			// The field initialisers near the bottom of the class make the defaults Mpp, automatic
			// retrieval on, 500 ms and clear-before-retrieve on.
			get { return m_stringFormat; }
			set
			{
				m_stringFormat = value;
				// Only Mpp changes Protocol, and nothing re-applies AckNak if Protocol is assigned
				// afterwards.
				if (m_stringFormat == ScaleBilanciaiD400.FormatOfString.Mpp)
				{
					Protocol = ScaleBilanciaiD400.ProtocolsForCynclicStrings.AckNak;
				}
			}
		}

		[DefaultValue(ScaleBilanciaiD400.ProtocolsForCynclicStrings.AckNak)]
		[Description("The protocol for cynclic strings from scale.")]
		[Category("General")]
		public ScaleBilanciaiD400.ProtocolsForCynclicStrings Protocol
		{
			get { return m_protocol; }
			set { m_protocol = value; }
		}

		[DefaultValue(ScaleBilanciaiD400.TypeOfMppReply.AutoDetect)]
		[Description("The type of MPP Reply")]
		[Category("MPP")]
		public ScaleBilanciaiD400.TypeOfMppReply MppReplyType
		{
			get { return m_mppReplyType; }
			set { m_mppReplyType = value; }
		}

		[DefaultValue(true)]
		[Description("When in MPP mode, whether to retrieve weight data from scale automatically.")]
		[Category("MPP")]
		public bool RetrieveMppDataAutomatically
		{
			get { return m_retrieveMppDataAutomatically; }
			set { m_retrieveMppDataAutomatically = value; }
		}

		[DefaultValue(500)]
		[Description("When in MPP mode, how often (in milli-seconds) we should retrieve weight data from scale.")]
		[Category("MPP")]
		public int RetrieveMppDataIntervalInMs
		{
			get { return m_retrieveMppDataIntervalInMs; }

			set
			{
				m_retrieveMppDataIntervalInMs = value;
				// Smaller values are raised, so 200 becomes 500; values of 500 and above are kept
				// as given.
				if (m_retrieveMppDataIntervalInMs < 500) m_retrieveMppDataIntervalInMs = 500;
			}
		}

		[DefaultValue(false)]
		[Description("When in MPP mode, whether to retrieve weight data repeatedly (polling).")]
		[Category("MPP")]
		public bool RetrieveMppDataRepeatedly
		{
			get { return m_retrieveMppDataRepeatedly; }

			set { m_retrieveMppDataRepeatedly = value; }
		}

		[DefaultValue(true)]
		[Description("When in MPP mode, whether to clear the momorized weight data before retrieving new one.")]
		[Category("MPP")]
		public bool ClearMppBeforeRetrieve
		{
			get { return m_clearMppBeforeRetrieve; }

			set { m_clearMppBeforeRetrieve = value; }
		}


		private ScaleBilanciaiD400.FormatOfString m_stringFormat = ScaleBilanciaiD400.FormatOfString.Mpp;
		private bool m_retrieveMppDataAutomatically = true;
		private int m_retrieveMppDataIntervalInMs = 500;
		private bool m_clearMppBeforeRetrieve = true;

		public ScaleBilanciaiD400Setting()
		{

		}
	}
}
