/*
 * Holds settings for a demo data feed: whether data is fed automatically, the pause between items,
 * and the list of weight strings. GenerateDemoData refills that list with nine sample values in kg
 * and t, and CsvConverter shows the list as one string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Xml.Serialization;

namespace GenLib.Periphery.Scale
{
	[Serializable]
	public class ScaleDemoSetting
	{
		public ScaleDemoSetting()
		{

		}

		public void GenerateDemoData()
		{
			// Clearing first stops repeated calls from appending duplicates.
			DemoData.Clear();
			DemoData.Add("1900 kg");
			DemoData.Add("1911 kg");
			DemoData.Add("1922 kg");
			DemoData.Add("1933 kg");
			DemoData.Add("1944 kg");
			DemoData.Add("1955 kg");
			DemoData.Add("2.0 t");
			DemoData.Add("2.1 t");
			DemoData.Add("2.2 t");
		}

		public bool AutoDataFeed { get; set; }

		private int m_dataIntervalInMs = 1000;
		[Description("The time interval (in milli-seconds) between each demo data.")]
		[DefaultValue(1000)]
		public int DataIntervalInMs
		{
			get { return m_dataIntervalInMs; }

			set
			{
				m_dataIntervalInMs = value;
				// Values under 500, such as 100, are raised to 500.
				if (m_dataIntervalInMs < 500) m_dataIntervalInMs = 500;
			}
		}

		private List<string> m_demoData = new List<string>();

		[Editor("System.Windows.Forms.Design.StringCollectionEditor,System.Design, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof(UITypeEditor))]
		[TypeConverter(typeof(CsvConverter))]
		public List<string> DemoData
		{
			get
			{
				// The list is recreated if the field is null, so callers always get a list.
				if (m_demoData == null) m_demoData = new List<string>();
				return m_demoData;
			}
		}
	}

	public class CsvConverter : TypeConverter
	{
		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			List<string> items = value as List<string>;
			if (destinationType == typeof(string))
			{
				// Items are joined with tab characters, so "2.0 t" and "2.1 t" become one string
				// with a tab between them; other target types go to the base converter.
				return string.Join("\t", items.ToArray());
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
