/*
 * Computes an MSB-first CRC-16 with polynomial 0x1021, start value 0xFFFF and no final XOR. Parser
 * and Reader.ToCommand use it over the same span of a frame.
 */
using System;
using System.Collections.Generic;

namespace Reader.BU01
{
	static class Crc16
	{
		public static UInt16 Calc(IList<byte> bytes, int offset, int length)
		{
			UInt16 result = 0xFFFF;
			UInt16 polynomial = 0x1021;
			for (int i = 0; i < length; i++)
			{
				byte b = bytes[offset + i];
				result ^= (UInt16)(b << 8);
				for (int j = 0; j < 8; j++)
				{
					if ((result & 0x8000) != 0)
					{
						result = (UInt16)((result << 1) ^ polynomial);
					}
					else
					{
						result <<= 1;
					}
				}
			}
			return result;
		}
	}
}
