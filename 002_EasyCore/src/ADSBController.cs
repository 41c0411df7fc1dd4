/*
 * Parses escaped, checksummed traffic-report frames into ADSBTrafficReport objects.
 * ProcessTrafficReport first unescapes the bytes between the flag bytes. It then checks a CRC
 * against a lookup table that the constructor builds once. If the CRC matches, it decodes the
 * packed fields with the small helper decoders. A frame that is too short or fails the CRC yields
 * null.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace EasyCore{
	public class ADSBTrafficReport
	{
		public byte AddressType;
		public uint Address;
		public double Longitude;
		public double Latitude;
		public int? Altitude;
		public int? GroundSpeed;
		public int? VerticalSpeed;
		public double Track;
		public string CallSign;
		public int EmitterCategory;
		public int NIC;
		public int NAC;
		public DateTime TimeStamp;
	}

	public class GDL90ProtocolParser
	{
		/// <summary>
		/// Filled by CRCInit in the constructor, so CRCCompute is only valid after construction.
		/// </summary>
		ushort[] Crc16Table = new ushort[256];

		public GDL90ProtocolParser()
		{
			CRCInit();
		}

		/// <summary>
		/// Expects at least 27 raw bytes starting with a flag byte, since index 0 is skipped;
		/// decoded fields sit at fixed offsets in the unescaped buffer.
		/// </summary>
		public ADSBTrafficReport ProcessTrafficReport(byte[] data)
		{
			if (data.Length < 27)
			{
				return null;
			}
			byte[] extractedData = new byte[data.Length];
			// Up to the closing flag byte, an escape byte is dropped and the byte after it
			// unescaped; n counts the unescaped bytes.
			int n = 0;
			for (var i = 1; i < data.Length && data[i] != 0x7e; i++)
			{
				if (data[i] == 0x7d)
				{
					extractedData[n++] = (byte)(data[++i] ^ 0x20);
				}else{
					extractedData[n++] = data[i];
				}
			}
			// The CRC covers every unescaped byte except the trailing two checksum bytes.
			ushort CRC = CRCCompute(extractedData, 0, n - 2);
			// The received checksum is the last two unescaped bytes, low byte first.
			ushort receivedCheckSum = (ushort)((extractedData[n - 1] << 8) | extractedData[n - 2]);
			if (CRC != receivedCheckSum)
			{
				Console.WriteLine("CRC error");
				return null;
			}else{
				var report = new ADSBTrafficReport();
				report.AddressType = (byte)(extractedData[1] & 0x0f);
				report.Address = Address(extractedData[2], extractedData[3], extractedData[4]);
				report.Latitude = LonLat(extractedData[5], extractedData[6], extractedData[7]);
				report.Longitude = LonLat(extractedData[8], extractedData[9], extractedData[10]);
				report.Altitude = Altitude(extractedData[11], extractedData[12]);
				report.GroundSpeed = GroundSpeed(extractedData[14], extractedData[15]);
				report.VerticalSpeed = VerticalSpeed(extractedData[15], extractedData[16]);
				report.Track = Track(extractedData[17]);
				report.CallSign = Encoding.ASCII.GetString(extractedData, 19, 8);
				report.EmitterCategory = extractedData[18];
				report.NAC = extractedData[13] & 0x0f;
				report.NIC = (extractedData[13] & 0xf0) >> 4;
				report.TimeStamp = DateTime.Now;
			     return report;
			}
		}

		uint Address(int byte1, int byte2, int byte3)
		{
			return (uint)((byte1 << 16) | (byte2 << 8) | byte3);
		}

		double LonLat(int byte1, int byte2, int byte3)
		{
			int mask = (int)(Math.Pow(2, 23) - 1);
			int value = (byte1 << 16) | (byte2 << 8) | byte3;
			// The 24-bit value is two's complement: 0xC00000 becomes -4194304 and scales to -90
			// degrees, while 0x400000 gives 90.
			if (value > mask) value = (int)(value - Math.Pow(2, 24));
			return value / Math.Pow(2, 23) * 180;
		}

		int? Altitude(int byte1, int byte2)
		{
			int? altitude = null;
			// The 12 bits are byte1 followed by the high nibble of byte2. All ones means no
			// altitude; otherwise raw 200 gives 4000 in 25-unit steps from -1000.
			int rawValue = (byte1 << 4) | ((byte2 & 0xf0) >> 4);
			if (rawValue != 0xFFF)
			{
				altitude = -1000 + (rawValue * 25);
			}
			return altitude;
		}

		int? GroundSpeed(int byte1, int byte2)
		{
			int? groundSpeed = null;
			int rawValue = (byte1 << 4) | ((byte2 & 0xf0) >> 4);
			if (rawValue != 0xfff)
			{
				groundSpeed = rawValue;
			}
			return groundSpeed;
		}

		int? VerticalSpeed(int byte1, int byte2)
		{
			int? verticalSpeed = null;
			// The 12 bits are the low nibble of byte1 followed by byte2. 0x800 means unknown;
			// 0xFFF becomes -1, i.e. -64, and raw 8 gives 512.
			int rawValue = ((byte1 & 0x0f) << 8) | byte2;
			if (rawValue != 0x800)
			{
				if (rawValue >= 0xe03) rawValue -= 0x1000;
				verticalSpeed = rawValue * 64; // Result is in feet per min
			}
			return verticalSpeed;
		}

		double Track(int byte1)
		{
			// Maps one byte onto a full circle, so 64 gives 90 degrees.
			return (byte1 * 360) / 256.0;
		}

		void CRCInit()
		{
			ushort i, c, crc;
			for (c = 0; c < 256; c++)
			{
				crc = (ushort)(c << 8);
				for (i = 0; i < 8; i++)
				{
					// Shifts MSB-first with polynomial 0x1021, one table entry per possible high
					// byte.
					crc = (ushort)((crc << 1) ^ ((crc & 0x8000) > 0 ? 0x1021 : 0));
				}
				Crc16Table[c] = crc;
			}
		}

		ushort CRCCompute(byte[] data, int offset = 0, int len = -1)
		{
			int length = len;
			// A length of -1 means every byte from offset to the end.
			if (length == -1) length = data.Length - offset;
			ushort crc = 0; // Standard says to initialize to 0
			for (var i = offset; i < offset + length; i++)
			{
				crc = (ushort)((Crc16Table[crc >> 8]) ^ (crc << 8) ^ data[i]);
			}
			return crc;
		}
	}
}
