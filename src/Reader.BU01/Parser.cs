/*
 * Builds one reply frame from bytes fed in one at a time, then checks it. The frame is header
 * 0xBB, type, command, a two-byte big-endian length, the data, end mark 0x7E and a two-byte CRC,
 * so it is complete at length + 8 bytes. Reply is non-null only after Parse returns 0 and before
 * Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Reader.BU01
{
	class Parser
	{
		List<byte> buffer = new List<byte>();
		bool success = false;

		public int Parse(byte b)
		{
			buffer.Add(b);
			if (buffer.Count < 5) return 1;
			int length = buffer[3]<< 8 | buffer[4];
			if (buffer.Count < length + 8) return 1;

			Console.WriteLine(string.Format("<== {0}", buffer.ToArray().ToHex("")));	// for debugging

			if (buffer[0] != 0xBB) return -1; // no header
			if (buffer[buffer.Count - 3] != 0x7E) return -2; // no end
			// The CRC covers the type byte through the end mark. With length 1 the frame has 9
			// bytes and the CRC spans indices 1 to 6.
			if (((buffer[buffer.Count - 2] << 8) | buffer[buffer.Count-1]) != Crc16.Calc(buffer, 1, buffer.Count - 3)) return -3; // crc failed

			success = true;
			return 0;
		}

		public void Reset()
		{
			buffer.Clear();
			success = false;
		}

		public Reply Reply
		{
			get
			{
				if (success)
				{
					byte[] data = new byte[buffer.Count - 8];
					buffer.CopyTo(5, data, 0, data.Length);
					return new Reply(buffer[2], buffer[1], data);
				}
				return null;
			}
		}
	}
}
