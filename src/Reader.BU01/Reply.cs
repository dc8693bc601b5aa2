/*
 * Holds one checked reply frame: command byte, type byte and the data between the length field and
 * the end mark.
 */
using System;

namespace Reader.BU01
{
	class Reply
	{
		public byte Command { get; private set; }
		public byte Type { get; private set; }
		public byte[] Data { get; private set; }
		public Reply(byte command, byte type, byte[] data)
		{
			this.Command = command;
			this.Type = type;
			this.Data = data;
		}
	}
}
