using GenLib.Periphery.DataSource;
using GenLib.Periphery.Scale;
using GenLib.Utils;
using System;

namespace GenLib.Periphery.Scale
{
	// This scale is only used to measure underbody of a vehicle.
	public class ScaleVishay1300 : ScaleDevice
	{
		private static readonly string LogSource = "ScaleVishay1300";
		/// <summary>
		/// Packet layout: descriptor, 2-byte count, type, sequence number, 4 record bytes, 4 value
		/// bytes, checksum, for 14 bytes in total.
		/// </summary>
		private static readonly int _packetSize = 14;

		// Identifiers for various measuerement types provided by the scale
		public enum WeighIDs : byte
		{
			Net = 0,
			Gross = 1,
			Axle1 = 2,
			Axle2 = 3,
			Axle3 = 4,
			Axle4 = 5,
			FrontSensorGroup = 6,
			RearSensorGroup = 7,
			Stability = 8,
		}

		// Status flags reported by the scale
		[Flags]
		public enum StatusFlags : byte
		{
			AlarmEnabled = 1,
			InAlarm = 2,
			WeightError = 4,
			WeightDistributionAlarm = 8,
			StabilityAngleAlarm = 16,
			StabilityAngleRight = 32,
			SystemFault = 64,
		}

		public class Packet
		{
			public short ByteCount;
			public byte MessageType;
			public byte SequenceNumber;
			public DataSection Data;
			public byte CheckSum;
			public byte CheckSumCalculated;

			public bool IsValid { get { return CheckSum == CheckSumCalculated; } }
		}

		// This class is used to notify subsciber that it contains the weight payload.
		// This class is used to represent details of weight packet sent by Vishay 1300 scale
		public class VishayWeightEventArgs : WeightUpdatedEventArgs
		{
			public readonly Packet RawPacket;

			public VishayWeightEventArgs(WeightData weight, Packet rawPacket) : base(weight)
			{
				IsAccumulatedWeight = true;
				RawPacket = rawPacket;
			}
		}

		public class DataSection
		{
			public byte RecordID;
			public byte RecordVersion;
			public WeighIDs WeighID;
			public StatusFlags Status;
			public int Weight;
			public UnitOfMessure Unit;
			public Int16 DegreesOfRowInt;
			public float DegreesOfRow;
			public Int16 DegreesOfPitchInt;
			public float DegreesOfPitch;
		}

		public ScaleVishay1300(DataProvider dataProvider) : base(dataProvider, "VISHAY 1155 / 1300")
		{
			// Binary mode makes the provider call ParseBinaryPayload instead of splitting lines.
			IsUnderbodyScale = true;
			DataProvider.IsBinaryFormat = true;
		}

		protected override bool ParseBinaryPayload(BinaryDataReadyEventArgs args, out string failReason)
		{
			byte[] data = args.Data;
			int bytesAvailable = args.Data.Length;
			failReason = null;

			VerboseLogOutput("ParseBinaryPayload", data);

			int offset = 0;

			// The header check reads offsets 0 to 3, so the loop needs offset + 4 to be within the
			// buffer.
			while (offset + 4 < data.Length) // There must be at least 4 bytes
			{
				// Detect start of a packet
				// Packet descriptor: 0x01 Next byte must be 0 (read packet = 1)
				// 0x0A: 10 bytes of data. 0x81 Message type
				if (data[offset + 0] == 1 && data[offset + 1] == 0 && data[offset + 2] == 10 && data[offset + 3] == 129)
				{
					// Message found
					if (offset + _packetSize > data.Length)
					{
						failReason = "Packet is not completed. Expecting more data.";
						// Stops at the packet start so LengthParsed leaves the partial packet in
						// the buffer for the next read.
						break;
					}

					Packet packet = ParsePacket(data, offset, _packetSize);
					if (packet != null && packet.IsValid)
					{
						offset += _packetSize;
						args.LengthParsed = offset; // packet sucessfully parsed so far
					}
					else
					{
						// A bad checksum advances by one byte to resync on the next header.
						offset += 1;
					}
				}
				else
				{
					offset += 1;
				}
			}
			args.LengthParsed = offset;
			return string.IsNullOrEmpty(failReason);
		}

		private Int16 BitConvertToInt16(byte[] data, int n)
		{
			// Big-endian, e.g. bytes 0x00 0x0A give 10.
			return (Int16)((data[n] << 8) | data[n + 1]);
		}

		private int BitConvertToInt32(byte[] data, int n)
		{
			return (data[n] << 24) | (data[n + 1] << 16) | (data[n + 2] << 8) | data[n + 3];
		}

		/// <summary>
		/// The low 24 bits of the 4 bytes at n are used, and bit 23 is sign-extended. For example,
		/// 0x00FFFFFE becomes -2. The top byte is expected to be 0.
		/// </summary>
		private int Bit24ConvertToInt32(byte[] data, int n)
		{
			int weight = BitConvertToInt32(data, n);

			// Sign-extend 24 bit number.
			if ((weight & 0x00800000) > 0)
				weight = weight | unchecked((int)0xFF000000);

			return weight;
		}
		
		private Packet ParsePacket(byte[] data, int offset, int count)
		{
			VerboseLogOutput("ParsePacket", data);
			Packet packet = new Packet();

			int p = offset;

			// Packet descriptor: 0x01 Read packet indicator 0
			p++;

			// Data section must contain 10 bytes of data
			packet.ByteCount = BitConvertToInt16(data, p);
			p += 2;

			// Message type must be 0x81 for the weight packet
			packet.MessageType = data[p++];

			// Sequence number is assigned by the PC.
			packet.SequenceNumber = data[p++];

			// ByteCounts tells us that this data section will have 6 bytes of data
			// The scale can send up to 8 records, but for each request, it will send one record.
			DataSection dataSection = new DataSection();

			// Record ID is a value that indicates which set of sample installation this weight print relates to
			dataSection.RecordID = data[p++];

			// Record Version indicates which version of the record structure this print relates to.
			// Currently, it will always be 0 and can be ignored
			dataSection.RecordVersion = data[p++];

			// WeighID indicates the weight identifier for the packet
			dataSection.WeighID = (WeighIDs)data[p++];

			// Status of the scale allows the PC to monitor errors, alarms, and the condition of the scale.
			dataSection.Status = (StatusFlags)data[p++];

			if (dataSection.WeighID == WeighIDs.Net || dataSection.WeighID == WeighIDs.Gross)
			{
				dataSection.Weight = Bit24ConvertToInt32(data, p);
			}
			else
			{
				dataSection.DegreesOfRowInt = BitConvertToInt16(data, p);
				// Angles are sent in tenths of a degree, e.g. 25 becomes 2.5.
				dataSection.DegreesOfRow = ((float)dataSection.DegreesOfRowInt) / 10;

				dataSection.DegreesOfPitchInt = BitConvertToInt16(data, p + 2);
				dataSection.DegreesOfPitch = ((float)dataSection.DegreesOfPitchInt) / 10;
			}
			packet.Data = dataSection;

			// Last byte is always checksum
			packet.CheckSum = data[offset + count - 1];

			// Checksum is calculated across the bytecount, message type, sequence number, and data
			// fields of the packet. The calculation is done by summing each byte of the packet and then
			// discarding the upper 8-bits of the result (L8 bits) and sending only the 8 bits that makeup
			// the least significant bits (LSB) of the result
			packet.CheckSumCalculated = CalculateChecksum(data, offset + 1, count - 2);

			if (packet.IsValid)
			{
				WeightData weight = new WeightData(dataSection.Weight, dataSection.Unit);
				if (dataSection.WeighID == WeighIDs.Net)
				{
					weight.WeightType = WeightType.Net;
				}
				else if (dataSection.WeighID == WeighIDs.Gross)
				{
					weight.WeightType = WeightType.Gross;
				}
				else
				{
					weight.WeightType = WeightType.Unknown;
				}

				VishayWeightEventArgs eventArgs = new VishayWeightEventArgs(weight, packet);
				OnWeightUpdated(eventArgs);
			}
			else // Checksum error!
			{
				Logger.Warn(LogSource, string.Format("Packet checksum error (0x{0:X2} vs 0x{1:X2})", packet.CheckSum, packet.CheckSumCalculated));
			}

			VerboseLogOutput(string.Format("Packet: \n{0}", General.PrintObject(packet, false)));

			// Sent for invalid packets too, with a NAK in place of the ACK byte.
			SendAck(packet);

			return packet;
		}

		private void SendAck(Packet p)
		{
			// We do not need to reply to our request.
			if (p.Data.RecordID == 6)
			{
				return;
			}

			byte[] data = new byte[7];
			int n = 0;
			data[n++] = 1; // Weight ID. 0x01 - Read packet
			data[n++] = 0; // Read packet indicator
			data[n++] = 3; // Byte count 3
			data[n++] = 128; // 0x80 applications to PC or Terminal
			data[n++] = p.SequenceNumber;
			data[n++] = ((p.IsValid == true) ? (byte)6 : (byte)21);
			// Checksum covers bytes 1 to 5, the same rule as for incoming packets.
			data[n++] = CalculateChecksum(data, 1, data.Length - 2);

			VerboseLogOutput("SendAck", data);
			try
			{
				Send(data);
			}
			catch (InvalidOperationException ex)
			{
				Logger.Warn(LogSource, string.Format("Send failed: {0}", ex.Message));
			}
		}

		// Calculates checksum for the scale. It is calculated across the bytecount, message type, sequence number, and data
		// fields of the packet. The calculation is done by summing each byte of the packet and then
		// discarding the upper 8-bits of the result (L8 bits) and sending only the 8 bits that makeup
		// the least significant bits (LSB) of the result.
		private byte CalculateChecksum(byte[] data, int offset, int count)
		{
			byte sum = 0;
			for (int n = 0; n < count; n++)
			{
				// Byte addition wraps, keeping only the low 8 bits; for example, 200 + 100 gives
				// 44.
				sum += data[n + offset];
			}
			return sum;
		}
	}
}
