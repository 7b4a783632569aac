using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace GenLib.Periphery.Scale
{
	[Serializable]
	public class ScaleSystecIT1Setting
	{
		[DefaultValue(ScaleSystecIT1Setting.DefaultReadDataIntervalInMs)]
		[Description("How often (in milli-seconds) we should send inquiry to check weight data.")]
		public int ReadDataInvervalInMs
		{
			get
			{
				// The getter clamps and stores: values below 100 ms read back as 100, so the
				// setter accepts any value.
				if (m_readDataInvervalInMs < MinReadDataIntervalInMs) m_readDataInvervalInMs = MinReadDataIntervalInMs;
				return m_readDataInvervalInMs;
			}
			set { m_readDataInvervalInMs = value; }
		}

		/// <summary>
		/// Minimun of 1 second is recommended.
		/// This is how often we send "readng inquiry" to the scale.
		/// </summary>
		public const int DefaultReadDataIntervalInMs = 1000;
		public const int MinReadDataIntervalInMs = 100;
		private int m_readDataInvervalInMs = DefaultReadDataIntervalInMs;
	}
}
