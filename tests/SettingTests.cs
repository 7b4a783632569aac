/*
 * Checks that the scale setting classes keep their values through an XML serializer round trip,
 * and that their setters adjust values that break their rules. The first test fills each setting,
 * passes it through RoundTrip and compares the copy it gets back. The second test sets values
 * directly, with no serialization, and checks the adjusted results.
 */
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using GenLib.Periphery.Scale;
using Xunit;
using D400 = GenLib.Periphery.Scale.ScaleBilanciaiD400;

public class SettingTests
{
	/// <summary>
	/// Writes the value to an in-memory string with XmlSerializer and reads a new instance back
	/// from that text, so the assertions test what survived the XML and not the original object.
	/// </summary>
	private static T RoundTrip<T>(T value)
	{
		XmlSerializer serializer = new XmlSerializer(typeof(T));
		StringWriter writer = new StringWriter();
		serializer.Serialize(writer, value);
		return (T)serializer.Deserialize(new StringReader(writer.ToString()));
	}

	[Fact]
	public void SettingsKeepTheirValuesThroughXml()
	{
		ScaleBilanciaiD400Setting d400 = RoundTrip(new ScaleBilanciaiD400Setting
		{
			StringFormat = D400.FormatOfString.ExtendedString,
			Protocol = D400.ProtocolsForCynclicStrings.Cyclic,
			MppReplyType = D400.TypeOfMppReply.SerialNumber,
			RetrieveMppDataAutomatically = false,
			RetrieveMppDataIntervalInMs = 1500,
			RetrieveMppDataRepeatedly = true,
			ClearMppBeforeRetrieve = false,
		});
		Assert.Equal(D400.FormatOfString.ExtendedString, d400.StringFormat);
		Assert.Equal(D400.ProtocolsForCynclicStrings.Cyclic, d400.Protocol);
		Assert.Equal(D400.TypeOfMppReply.SerialNumber, d400.MppReplyType);
		Assert.False(d400.RetrieveMppDataAutomatically);
		Assert.Equal(1500, d400.RetrieveMppDataIntervalInMs);
		Assert.True(d400.RetrieveMppDataRepeatedly);
		Assert.False(d400.ClearMppBeforeRetrieve);
		// A default-constructed setting must still report ClearMppBeforeRetrieve as true after the
		// round trip, so the default survives serialization.
		Assert.True(RoundTrip(new ScaleBilanciaiD400Setting()).ClearMppBeforeRetrieve);

		Assert.Equal(250, RoundTrip(new ScaleSystecIT1Setting { ReadDataInvervalInMs = 250 }).ReadDataInvervalInMs);

		ScaleDemoSetting demo = new ScaleDemoSetting { AutoDataFeed = true, DataIntervalInMs = 700 };
		// DemoData is a collection filled after construction, and the round trip must restore its
		// one item.
		demo.DemoData.Add("5 kg");
		demo = RoundTrip(demo);
		Assert.True(demo.AutoDataFeed);
		Assert.Equal(700, demo.DataIntervalInMs);
		Assert.Equal(new[] { "5 kg" }, demo.DemoData);
	}

	[Fact]
	public void SettingRules()
	{
		ScaleBilanciaiD400Setting d400 = new ScaleBilanciaiD400Setting { StringFormat = D400.FormatOfString.CbString, Protocol = D400.ProtocolsForCynclicStrings.Cyclic };
		// Switching StringFormat to Mpp is expected to change Protocol from Cyclic to AckNak.
		d400.StringFormat = D400.FormatOfString.Mpp;
		Assert.Equal(D400.ProtocolsForCynclicStrings.AckNak, d400.Protocol);
		// The assertion expects an interval of 200 to read back as 500.
		d400.RetrieveMppDataIntervalInMs = 200;
		Assert.Equal(500, d400.RetrieveMppDataIntervalInMs);

		// An interval of 10 is expected to read back as 100.
		Assert.Equal(100, new ScaleSystecIT1Setting { ReadDataInvervalInMs = 10 }.ReadDataInvervalInMs);

		ScaleDemoSetting demo = new ScaleDemoSetting { DataIntervalInMs = 100 };
		Assert.Equal(500, demo.DataIntervalInMs);
		demo.DemoData.Add("old");
		// The list must then hold exactly 9 items with "1900 kg" first, so the earlier "old" entry
		// is not at the front.
		demo.GenerateDemoData();
		Assert.Equal(9, demo.DemoData.Count);
		Assert.Equal("1900 kg", demo.DemoData[0]);
		// The DemoData property's type converter is expected to turn the list into one tab-joined
		// string.
		PropertyDescriptor property = TypeDescriptor.GetProperties(demo)["DemoData"];
		Assert.Equal(string.Join("\t", demo.DemoData), property.Converter.ConvertTo(demo.DemoData, typeof(string)));
	}
}
