/*
 * Drives each scale driver through a ScalePeer: the test writes what a real scale would send, then
 * checks the bytes the driver answers with and the event args it raises. The D400 tests cover the
 * MPP request cycle, reply parsing by type and length, polling and the two string formats; the
 * Vishay 1300 tests build binary packets with VishayPacket; the PM1800 and Systec tests feed
 * framed or polled text. Failures are checked by sending bad input followed by good input and
 * expecting only the good input's event.
 */
using System.Threading;
using GenLib.Periphery;
using GenLib.Periphery.Scale;
using Xunit;
using D400 = GenLib.Periphery.Scale.ScaleBilanciaiD400;

public class ScaleTests
{
	// MPP replies: 3-character prefix, [terminal or serial number], status or ID code (7),
	// weight (8), unit (2), flag (2).
	private const string MppSerialReply = "NB 10001234ID00001    3328 t  ";
	/// <summary>
	/// 22 characters: no terminal or serial number, status field "NO STAB", unit "kg".
	/// </summary>
	private const string MppNotStableReply = "NA NO STAB    1200kg  ";

	[Fact]
	public void D400MppOnOpenClearsRequestsAndAcknowledges()
	{
		using (ScalePeer peer = new ScalePeer())
		{
			D400 scale = peer.Open(new D400(peer.Provider()) { MppReplyType = D400.TypeOfMppReply.AutoDetect });
			Assert.Equal(PeripheryDeviceStatus.Connected, scale.Status);
			// On open the driver first sends MC, answered with OK, and only then MP; each command
			// ends with CR.
			Assert.Equal("MC\r", peer.ReadText(3));
			peer.Write("OK\n\r");
			Assert.Equal("MP\r", peer.ReadText(3));
			peer.Write(MppSerialReply + "\n\r");
			// Byte 6, the ASCII ACK, is the driver's acknowledgement of a parsed MPP reply.
			Assert.Equal(6, peer.Read(1)[0]);

			D400.MppWeightEventArgs e = peer.Next<D400.MppWeightEventArgs>();
			Assert.Equal(3328f, e.Weight.Amount);
			Assert.Equal(UnitOfMessure.t, e.Weight.Unit);
			// AutoDetect takes the 30-character reply as the serial form, so serial number and ID
			// code are filled and 3328 t is read from the weight and unit fields.
			Assert.Equal("10001234", e.MppSerialNumber);
			Assert.Equal("ID00001", e.MppIdCode);
			Assert.Equal(D400.MppScaleStatus.Normal, e.ScaleStatus);
		}
	}

	[Fact]
	public void D400MppRepliesStatusesAndFailures()
	{
		using (ScalePeer peer = new ScalePeer())
		{
			D400 scale = peer.Open(new D400(peer.Provider()) { RetrieveMppDataAutomatically = false, ClearMppBeforeRetrieve = false });

			// The request returns the line that the scale answers; "NP" means no data.
			string reply = null;
			// The request blocks until the scale answers, so it runs on its own thread while the
			// test plays the scale.
			Thread request = new Thread(() => reply = scale.RequestMppMemorisedWeight());
			request.Start();
			Assert.Equal("MP\r", peer.ReadText(3));
			peer.Write("NP\n\r");
			// Joining before reading the ACK relies on the request returning only after the reply
			// line was handled, so the ACK is already written.
			request.Join();
			Assert.Equal("NP", reply);
			Assert.Equal(6, peer.Read(1)[0]);
			Assert.Equal(D400.MppScaleStatus.NoData, peer.Next<D400.MppWeightEventArgs>().ScaleStatus);

			// A Standard reply type refuses a line that is too short, without ACK or event.
			peer.Write("NA NO STAB\n\r" + MppNotStableReply + "\n\r");
			Assert.Equal(6, peer.Read(1)[0]);
			D400.MppWeightEventArgs e = peer.Next<D400.MppWeightEventArgs>();
			Assert.Equal(D400.MppScaleStatus.WeightNotStable, e.ScaleStatus);
			// In this form the status field takes the place of the ID code, so MppIdCode is empty.
			Assert.Equal(string.Empty, e.MppIdCode);
			Assert.Equal(UnitOfMessure.kg, e.Weight.Unit);

			// AutoDetect takes the terminal number from a 25-character reply; other lengths fail.
			scale.MppReplyType = D400.TypeOfMppReply.AutoDetect;
			// 25 characters: prefix, 3-digit terminal number, 7-character status field, weight,
			// unit and flag.
			peer.Write("NC 001ERRMEM     1200kg  \n\r");
			Assert.Equal(6, peer.Read(1)[0]);
			e = peer.Next<D400.MppWeightEventArgs>();
			Assert.Equal("001", e.MppTerminalNumber);
			Assert.Equal(D400.MppScaleStatus.MemorisationError, e.ScaleStatus);
		}
	}

	[Fact]
	public void D400RepeatedRetrievalPollsAtTheInterval()
	{
		using (ScalePeer peer = new ScalePeer())
		{
			peer.Open(new D400(peer.Provider()) { RetrieveMppDataRepeatedly = true, ClearMppBeforeRetrieve = false, RetrieveMppDataIntervalInMs = 100 });
			// Two poll cycles at 100 ms: each MP gets a not-stable reply, which is acknowledged
			// before the next poll.
			for (int n = 0; n < 2; n++)
			{
				Assert.Equal("MP\r", peer.ReadText(3));
				peer.Write(MppNotStableReply + "\n\r");
				Assert.Equal(6, peer.Read(1)[0]);
			}
			Assert.Equal(D400.MppScaleStatus.WeightNotStable, peer.Next<D400.MppWeightEventArgs>().ScaleStatus);
			Assert.Equal(D400.MppScaleStatus.WeightNotStable, peer.Next<D400.MppWeightEventArgs>().ScaleStatus);
		}

		// With the default 500 ms and a scale that does not answer, a request takes 2.5 s; the ticks
		// meanwhile are skipped, so "MP" follows the first "MC" with no second "MC" between.
		using (ScalePeer peer = new ScalePeer())
		{
			peer.Open(new D400(peer.Provider()) { RetrieveMppDataRepeatedly = true });
			Assert.Equal("MC\rMP\r", peer.ReadText(6));
		}
	}

	[Fact]
	public void D400CbAndExtendedStringsByAutoDetect()
	{
		using (ScalePeer peer = new ScalePeer())
		{
			peer.Open(new D400(peer.Provider()) { StringFormat = D400.FormatOfString.AutoDetect, RetrieveMppDataAutomatically = false });
			// A 7-character CB string and a longer extended string in one write; AutoDetect tells
			// them apart, and both weights are taken as net.
			peer.Write("AS12345\n\r" + "AB   1500.5    200.0 kg     \n\r");

			WeightUpdatedEventArgs cb = peer.Next<WeightUpdatedEventArgs>();
			Assert.Equal(12345f, cb.Weight.Amount);
			Assert.Equal(WeightType.Net, cb.Weight.WeightType);

			D400.ExtendedStringWeightEventArgs ext = peer.Next<D400.ExtendedStringWeightEventArgs>();
			Assert.Equal(1500.5f, ext.Weight.Amount);
			Assert.Equal(WeightType.Net, ext.Weight.WeightType);
			// The second amount on the extended line becomes a separate tare weight with the kg
			// unit.
			Assert.Equal(200f, ext.TareWeight.Amount);
			Assert.Equal(WeightType.Tare, ext.TareWeight.WeightType);
			Assert.Equal(UnitOfMessure.kg, ext.TareWeight.Unit);
		}
	}

	[Fact]
	public void D400StringFailuresGiveNoEvent()
	{
		using (ScalePeer peer = new ScalePeer())
		{
			D400 scale = peer.Open(new D400(peer.Provider()) { StringFormat = D400.FormatOfString.CbString, RetrieveMppDataAutomatically = false });
			// Wrong length, then a weight that is no number, then a good one.
			peer.Write("AS123\n\r" + "ASx2345\n\r" + "AS00042\n\r");
			// Only the third line raises an event, so the first event taken carries 42.
			Assert.Equal(42f, peer.Next<WeightUpdatedEventArgs>().Weight.Amount);

			// Extended string with an unknown unit; AutoDetect with an unknown length.
			scale.StringFormat = D400.FormatOfString.ExtendedString;
			peer.Write("AB   1500.5    200.0 zz     \n\r");
			scale.StringFormat = D400.FormatOfString.AutoDetect;
			peer.Write("ABCDEFGHIJ\n\r" + "AS00043\n\r");
			Assert.Equal(43f, peer.Next<WeightUpdatedEventArgs>().Weight.Amount);
			// An empty queue after 43 shows that the unknown unit and the unknown length raised
			// nothing.
			Assert.Empty(peer.Events);
		}
	}

	[Fact]
	public void SystecIT1PollsAndReadsNetWeight()
	{
		using (ScalePeer peer = new ScalePeer())
		{
			ScaleSystecIT1 scale = new ScaleSystecIT1(peer.Provider());
			// With 100 ms between polls the driver sends RM;1 repeatedly; each poll is read before
			// its reply is written.
			scale.Settings.ReadDataInvervalInMs = 100;
			peer.Open(scale);

			Assert.Equal("RM;1\r\n", peer.ReadText(6));
			// Semicolon-separated reply; the test expects the ninth field, 1234.5, as net weight,
			// and a second field of 10 to mean motion, while 00 in the later reply means none.
			peer.Write("00;10;13.12.26;20:30;17;1;  1534.5;   300.0;  1234.5;kg\r\n");
			WeightUpdatedEventArgs e = peer.Next<WeightUpdatedEventArgs>();
			Assert.Equal(1234.5f, e.Weight.Amount);
			Assert.Equal(WeightType.Net, e.Weight.WeightType);
			Assert.True(e.IsMotion);

			// An error code gives no event; the next good reply does.
			Assert.Equal("RM;1\r\n", peer.ReadText(6));
			// A first field other than 00 is treated as an error code: no event, but polling goes
			// on.
			peer.Write("13;00;13.12.26;20:30;18;1;99;0;99;kg\r\n");
			Assert.Equal("RM;1\r\n", peer.ReadText(6));
			peer.Write("00;00;13.12.26;20:30;19;1;7;0;7;t\r\n");
			e = peer.Next<WeightUpdatedEventArgs>();
			Assert.Equal(7f, e.Weight.Amount);
			Assert.False(e.IsMotion);
		}
	}

	// 14-byte Vishay packet: descriptor, byte count 10, type 0x81, sequence, record ID, record
	// version, weigh ID, status, 4 value bytes, checksum over bytes 1 to 12.
	private static byte[] VishayPacket(byte sequence, ScaleVishay1300.WeighIDs weighId, int value, int checksumError = 0)
	{
		// Bytes 9 to 12 hold the value big-endian; for 1500, which is 0x05DC, they are 0, 0, 0x05,
		// 0xDC.
		byte[] p = { 1, 0, 10, 0x81, sequence, 1, 0, (byte)weighId, 0, (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value, 0 };
		// Byte addition wraps, so the checksum is the low 8 bits of the sum; a nonzero
		// checksumError makes it wrong by that amount.
		for (int n = 1; n < 13; n++) p[13] += p[n];
		p[13] += (byte)checksumError;
		return p;
	}

	[Fact]
	public void Vishay1300PacketSplitAcrossReadsIsParsedOnceAndAcknowledged()
	{
		using (ScalePeer peer = new ScalePeer())
		{
			peer.Open(new ScaleVishay1300(peer.Provider()));
			byte[] packet = VishayPacket(7, ScaleVishay1300.WeighIDs.Net, 1500);
			// A stray leading 0xFF and a 200 ms pause split the packet across two reads; the
			// driver is expected to skip the stray byte and wait for the rest.
			peer.Write(new byte[] { 0xFF, packet[0], packet[1], packet[2], packet[3], packet[4] });
			Thread.Sleep(200);
			peer.Write(new byte[] { packet[5], packet[6], packet[7], packet[8], packet[9], packet[10], packet[11], packet[12], packet[13] });

			ScaleVishay1300.VishayWeightEventArgs e = peer.Next<ScaleVishay1300.VishayWeightEventArgs>();
			Assert.Equal(1500f, e.Weight.Amount);
			Assert.Equal(WeightType.Net, e.Weight.WeightType);
			Assert.True(e.IsAccumulatedWeight);
			// The 7-byte reply: descriptor, 0, count 3, type 128, the packet's sequence 7, code 6
			// (ACK) and the sum of bytes 2 to 5 as checksum.
			Assert.Equal(new byte[] { 1, 0, 3, 128, 7, 6, 3 + 128 + 7 + 6 }, peer.Read(7));
			Assert.Empty(peer.Events);
		}
	}

	[Fact]
	public void Vishay1300ChecksumErrorsGrossAndAngles()
	{
		using (ScalePeer peer = new ScalePeer())
		{
			peer.Open(new ScaleVishay1300(peer.Provider()));
			peer.Write(VishayPacket(1, ScaleVishay1300.WeighIDs.Net, 1500, checksumError: 1));
			// Index 5 is the reply code: 21, the ASCII NAK, answers a bad checksum, and no event
			// follows it.
			Assert.Equal(21, peer.Read(7)[5]);

			// 24-bit weights are sign-extended.
			peer.Write(VishayPacket(2, ScaleVishay1300.WeighIDs.Gross, 0x00FFFFFE));
			Assert.Equal(6, peer.Read(7)[5]);
			WeightUpdatedEventArgs gross = peer.Next<ScaleVishay1300.VishayWeightEventArgs>();
			Assert.Equal(-2f, gross.Weight.Amount);
			Assert.Equal(WeightType.Gross, gross.Weight.WeightType);

			// Other weigh IDs carry roll and pitch in tenths of a degree.
			peer.Write(VishayPacket(3, ScaleVishay1300.WeighIDs.Stability, (25 << 16) | 0xFFF4));
			Assert.Equal(6, peer.Read(7)[5]);
			ScaleVishay1300.VishayWeightEventArgs angles = peer.Next<ScaleVishay1300.VishayWeightEventArgs>();
			Assert.Equal(WeightType.Unknown, angles.Weight.WeightType);
			Assert.Equal(2.5f, angles.RawPacket.Data.DegreesOfRow);
			Assert.Equal(-1.2f, angles.RawPacket.Data.DegreesOfPitch);
		}
	}

	[Fact]
	public void VishayPM1800FormatBStrings()
	{
		using (ScalePeer peer = new ScalePeer())
		{
			peer.Open(new ScaleVishayPM1800(peer.Provider()));
			// Each frame sits between STX and ETX: a flag character, a 9-character amount and a
			// 2-character unit, 12 characters in all; G and N give stable gross and net weights.
			peer.Write("\u0002G   1234.5kg\u0003\u0002N     12.0 t\u0003");
			ScaleVishayPM1800.PM1800WeightUpdatedEventArgs e = peer.Next<ScaleVishayPM1800.PM1800WeightUpdatedEventArgs>();
			Assert.Equal(1234.5f, e.Weight.Amount);
			Assert.Equal(WeightType.Gross, e.Weight.WeightType);
			Assert.True(e.IsStable);
			e = peer.Next<ScaleVishayPM1800.PM1800WeightUpdatedEventArgs>();
			Assert.Equal(UnitOfMessure.t, e.Weight.Unit);
			Assert.Equal(WeightType.Net, e.Weight.WeightType);
		}
	}

	[Fact]
	public void VishayPM1800FlagsAndFailures()
	{
		using (ScalePeer peer = new ScalePeer())
		{
			peer.Open(new ScaleVishayPM1800(peer.Provider()));
			// A wrong length and a weight that does not parse give no event.
			peer.Write("\u0002G 1234.5kg\u0003\u0002G   12x4.5kg\u0003");
			// Expected: M gives a weight that is not stable, O overload, E an error, one event
			// each.
			peer.Write("\u0002M   1234.5kg\u0003\u0002O   9999.9kg\u0003\u0002E      0.0kg\u0003");
			Assert.False(peer.Next<ScaleVishayPM1800.PM1800WeightUpdatedEventArgs>().IsStable);
			Assert.Equal(ScaleVishayPM1800.LoadFlags.Overload, peer.Next<ScaleVishayPM1800.PM1800WeightUpdatedEventArgs>().LoadFlag);
			Assert.True(peer.Next<ScaleVishayPM1800.PM1800WeightUpdatedEventArgs>().IsError);
			Assert.Empty(peer.Events);
		}
	}

	[Fact]
	public void OpenFailsWithItsReasonWhenNoScaleListens()
	{
		ScalePeer peer = new ScalePeer();
		var provider = peer.Provider();
		// Disposing the peer stops its listener, so the connection is refused.
		peer.Dispose();
		ScaleSystecIT1 scale = new ScaleSystecIT1(provider);
		Assert.StartsWith("Failed to connect", scale.Open());
		Assert.Equal(PeripheryDeviceStatus.NotConnected, scale.Status);
		// DataProvider.Send throws when the connection never opened.
		Assert.Throws<System.InvalidOperationException>(() => scale.Send(new byte[] { 6 }));
	}
}
