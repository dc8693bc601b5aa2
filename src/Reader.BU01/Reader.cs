/*
 * Drives a serial-port tag reader. Each public method builds a frame with ToCommand, sends it
 * through Write and turns the reply data into a result. Incoming bytes arrive on the port's
 * DataReceived event, are assembled by the Parser and handed over through the BlockingQueue, which
 * the calling thread waits on. Write and Inventory take a non-blocking monitor on the instance, so
 * only one command is in flight and a second caller gets a busy error. Before each send the queue
 * is cleared, so a late reply to an earlier command is not taken as this one's answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Resources;
using System.Threading;

namespace Reader.BU01
{
	class Reader : IReader
	{
		#region Command Code
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdGetVersion = 0x03;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdGetArea = 0x06;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdSetArea = 0x07;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdSelect = 0x0C;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdGetQueryParameters = 0x0D;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdSetQueryParameters = 0x0E;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdGetChannel = 0x11;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdSetChannel = 0x12;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdGetPower = 0x15;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdSetPower = 0x16;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdReadEpc = 0x22;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdRead = 0x29;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdWrite = 0x46;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdKill = 0x65;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdLock = 0x82;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdGetBattery = 0xE2;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdSetBeep = 0xE3;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdReadTagTemperature = 0xE4;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdSetName = 0xE5;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdGetBeep = 0xE6;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdSetLight = 0xE7;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdGetLight = 0xE8;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdSetSerialNumber = 0xE9;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdGetSerialNumber = 0xEA;
		/// <summary>
		/// 
		/// </summary>
		static readonly byte CmdControlPA = 0xEC;
		#endregion

		/// <summary>
		/// ToCommand invokes each Data delegate twice, once to total the length and once to append
		/// the bytes, so a delegate must return the same bytes both times.
		/// </summary>
		private delegate byte[] Data();
		/// <summary>
		/// 
		/// </summary>
		/// <param name="status"></param>
		public delegate void OnResult(int status);
		/// <summary>
		/// 
		/// </summary>
		/// <typeparam name="T1"></typeparam>
		/// <param name="status"></param>
		/// <param name="t1"></param>
		public delegate void OnResult<in T1>(int status, T1 t1);
		private ResourceManager rm;
		private SerialPort sp = new SerialPort();
		/// <summary>
		/// Holds the partial frame between DataReceived events; Inventory replaces it to drop
		/// leftover bytes.
		/// </summary>
		private Parser parser = new Parser();
		/// <summary>
		/// Hands completed replies from the serial event thread to the thread blocked in Write or
		/// Inventory.
		/// </summary>
		private BlockingQueue<Reply> queue = new BlockingQueue<Reply>();

		/// <summary>
		/// 
		/// </summary>
		public Reader()
		{
			// These timeouts apply to port I/O only; waiting for a reply is bounded separately by
			// the queue's 2000 ms.
			sp.ReadTimeout = 1000;
			sp.WriteTimeout = 1000;
			sp.DataReceived += Sp_DataReceived;
			rm = new ResourceManager("Reader.BU01.ReaderStrings", typeof(Reader).Assembly);
		}
		private void Sp_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			// Only bytes already buffered are read, and a frame may span several events, which is
			// why the parser keeps state across calls.
			byte[] buffer = new byte[sp.BytesToRead];
			sp.Read(buffer, 0, buffer.Length);
			foreach (byte b in buffer)
			{
				int result = parser.Parse(b);
				// Parse returns 1 while it needs more bytes, 0 for a valid frame and a negative
				// code for a bad header, end mark or CRC. In either finished case the parser is
				// reset so the next byte starts a new frame. Bad frames are dropped without
				// notice, so the waiting caller times out.
				if (result <= 0)
				{
					if (result == 0) queue.Enqueue(parser.Reply);
					parser.Reset();
				}
			}
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="portName"></param>
		public void Open(string portName)
		{
			// Only the port name is set, so other settings such as the baud rate keep the
			// SerialPort defaults.
			sp.PortName = portName;
			sp.Open();
		}
		/// <summary>
		/// 
		/// </summary>
		public void Close()
		{
			sp.Close();
		}

		private T Write<T>(byte[] bytes, Func<Reply, T> convertor)
		{
			// TryEnter with no timeout fails at once while another thread holds the instance, so
			// concurrent calls get err_busy instead of queueing.
			if (!Monitor.TryEnter(this))
			{
				throw new ReaderException(rm.GetString("err_busy"));
			}
			try
			{
				// Clearing before sending discards any reply still queued from an earlier command
				// that timed out.
				queue.Clear();
				sp.Write(bytes, 0, bytes.Length);
				Console.WriteLine("==> " + bytes.ToHex(""));	// for debugging

				Reply reply = queue.Dequeue();
				// Reply command 0xFF marks a failure. bytes[2] is the command byte of the sent
				// frame, and only for the listed tag operations is the first data byte mapped to a
				// specific message by ErrorString.
				if (reply.Command == 0xFF)
				{
					if (reply.Data.Length > 0 && (bytes[2] == CmdSelect || bytes[2] == CmdRead || bytes[2] == CmdWrite || bytes[2] == CmdLock || bytes[2] == CmdKill || bytes[2] == CmdReadEpc || bytes[2] == CmdReadTagTemperature))
					{
						throw new ReaderException(string.Format("{0}{1}", rm.GetString("err_operation"), ErrorString(reply.Data[0])));
					}
					else
					{
						throw new ReaderException(string.Format("{0}", rm.GetString("err_operation")));
					}
				}
				// The convertor runs inside the lock, so an index error on a short reply reaches
				// the caller as is.
				return convertor(reply);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// Same exchange as the generic overload, but the reply data is discarded; setters and tag
		/// operations with no result use it.
		/// </summary>
		private void Write(byte[] bytes)
		{
			if (!Monitor.TryEnter(this))
			{
				throw new ReaderException(rm.GetString("err_busy"));
			}
			try
			{
				queue.Clear();
				sp.Write(bytes, 0, bytes.Length);
				Console.WriteLine("==> " + bytes.ToHex(""));	// for debugging

				Reply reply = queue.Dequeue();
				if (reply.Command == 0xFF)
				{
					if (reply.Data.Length > 0 && (bytes[2] == CmdSelect || bytes[2] == CmdRead || bytes[2] == CmdWrite || bytes[2] == CmdLock || bytes[2] == CmdKill || bytes[2] == CmdReadEpc || bytes[2] == CmdReadTagTemperature))
					{
						throw new ReaderException(string.Format("{0}{1}", rm.GetString("err_operation"), ErrorString(reply.Data[0])));
					}
					else
					{
						throw new ReaderException(string.Format("{0}", rm.GetString("err_operation")));
					}
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// For GetVersion this yields BB 00 03 00 01 05 7E followed by two CRC bytes, which is the
		/// data length plus 8 bytes in total.
		/// </summary>
		private byte[] ToCommand(byte command, params Data[] datas)
		{
			int dataLength = 0;
			foreach (var data in datas) dataLength += data().Length;

			var bytes = new List<byte>();
			bytes.Add(0xBB);	// frame header
			bytes.Add(0x00);	// frame type
			bytes.Add(command);	// commmand
			bytes.AddRange(ToShort((UInt16)dataLength)());
			foreach (var data in datas) bytes.AddRange(data());
			bytes.Add(0x7E);	// frame end
			// The CRC starts after the header and includes the 0x7E end mark, the same span Parser
			// checks.
			bytes.AddRange(ToShort(Crc16.Calc(bytes, 1, bytes.Count - 1))());

			return bytes.ToArray();
		}

		/// <summary>
		/// Codes not listed are shown as two hex digits, so 0x2A gives "2A".
		/// </summary>
		private string ErrorString(byte status)
		{
			switch (status)
			{
				case 0x99:
					return rm.GetString("err_read");
				case 0x10:
					return rm.GetString("err_write");
				case 0x0B:
					return rm.GetString("err_inventory_busy");
				case 0x0E:
					return rm.GetString("err_invalid_param");
				case 0x12:
					return rm.GetString("err_kill");
				case 0x13:
					return rm.GetString("err_lock");
				case 0x15:
					return rm.GetString("err_inventory_failed");
				case 0x18:
					return rm.GetString("err_unsupport");
				case 0xFF:
					return rm.GetString("err_crc");
				default:
					return string.Format("{0:X2}", status);
			}
		}

		private Data ToByte(byte b)
		{
			return () => new byte[] { b }; 
		}

		private Data ToByte(int i)
		{
			// Only the low byte survives the cast, so 300 becomes 0x2C.
			return () => new byte[] { (byte)i };
		}

		private Data ToShort(UInt16 s)
		{
			// Big-endian: 0x012C is sent as 01 2C.
			return () => new byte[] { (byte)(s >> 8), (byte)s };
		}

		private Data ToInt(UInt32 i)
		{
			return () => new byte[] { (byte)(i >> 24), (byte)(i >> 16), (byte)(i >> 8), (byte)i };
		}

		private Data ToBytes(byte[] bytes)
		{
			// The caller's array is returned as is; a null array makes ToCommand throw when it
			// reads the length.
			return () => bytes;
		}

		private Data ToBytes(string s)
		{
			// Encoding.ASCII replaces characters outside ASCII with '?'.
			return () => Encoding.ASCII.GetBytes(s);
		}

		/// <summary>
		/// Get version 
		/// </summary>
		/// <returns></returns>
		public string GetVersion()
		{
			// The reply is decoded as ASCII, and spaces and NUL characters are trimmed from both
			// ends.
			return Write(ToCommand(CmdGetVersion, ToByte(5)), r => Encoding.ASCII.GetString(r.Data).Trim(new char[]{' ', '\0'}));
		}

		/// <summary>
		/// Get region and frequency bands
		/// </summary>
		/// <returns></returns>
		public Area GetArea()
		{
			// The first data byte is cast to Area without checking that it names a defined member.
			return Write(ToCommand(CmdGetArea), r => (Area)r.Data[0]);
		}

		/// <summary>
		/// Set region and frequency bands
		/// </summary>
		/// <param name="area"></param>
		public void SetArea(Area area)
		{
			Write(ToCommand(CmdSetArea, ToByte((byte)area)));
		}
		
		/// <summary>
		/// Get Query parameters
		/// </summary>
		/// <returns></returns>
		public Parameters GetQueryParameters()
		{
			// The session is the low two bits of the first byte, the target is bit 7 of the second
			// byte and Q is bits 6 to 3. For example, 0x01 and 0x20 decode to session 1, target 0,
			// Q 4.
			return Write(ToCommand(CmdGetQueryParameters), 
				r => new Parameters((byte)(r.Data[0] & 0x03), (byte)((r.Data[1] & 0x80) >> 7), (byte)((r.Data[1] & 0x78) >> 3)));
		}

		/// <summary>
		/// Set query parameters
		/// </summary>
		/// <param name="session">Session No</param>
		/// <param name="target">Target</param>
		/// <param name="Q">Q value (range: 0-15)</param>
		public void SetQueryParameters(byte session, byte target, byte Q)
		{
			// The top three bits are set to 111. Session 1, target 0 and Q 4 give b1 0xE1 and b2
			// 0x20. Values are not masked, so a larger session, target or Q spills into other bits
			// or is cut off by the byte cast.
			byte b1 = (byte)(0b11100000 | (session));
			byte b2 = (byte)(0b00000000 | (target << 7) | (Q << 3));

			Write(ToCommand(CmdSetQueryParameters, ToByte(b1), ToByte(b2)));
		}

		/// <summary>
		/// Get the power of Radio-Frequency Module
		/// </summary>
		/// <returns></returns>
		public UInt16 GetPower()
		{
			// The reply is big-endian tenths, and integer division drops the remainder, so 0x0104
			// (260) returns 26.
			return Write(ToCommand(CmdGetPower), r => (UInt16)((r.Data[0] << 8 | r.Data[1])/10));
		}

		/// <summary>
		/// Set the power of Radio-Frequency Module
		/// </summary>
		/// <param name="power">range 5dBm-30dBm  (5/6/7/8/9/10......29/30)</param>
		public void SetPower(UInt16 power)
		{
			// Sent as tenths, so 26 becomes 260 (0x0104); the product is cut to 16 bits by the
			// cast.
			Write(ToCommand(CmdSetPower, ToShort((ushort)(power*10))));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public List<Tag> Inventory()
		{
			if (!Monitor.TryEnter(this))
			{
				throw new ReaderException(rm.GetString("err_busy"));
			}
			try
			{
				byte[] bytes = ToCommand(CmdReadEpc);
				// A fresh parser discards any partial frame left from earlier bytes before the
				// multi-reply exchange starts.
				parser = new Parser();	// clear parser
				queue.Clear();
				sp.Write(bytes, 0, bytes.Length);
				Console.WriteLine("==> " + bytes.ToHex(""));	// for debugging

				List<Tag> list = new List<Tag>();
				// The reader sends one reply per tag. If neither an error frame nor an end frame
				// arrives within 2000 ms, Dequeue throws and the tags collected so far are lost.
				while (true)
				{
					Reply reply = queue.Dequeue();
					if (reply.Command == 0xFF)
					{
						// A 0xFF reply ends the loop without an error, so a failed or empty
						// inventory returns the tags gathered so far, possibly none.
						break;
					}
					list.Add(new Tag(reply.Data));
					// The end-type frame's own data has already been added as a tag before the
					// loop stops.
					if (reply.Type == 0x03)	// end 
					{
						break;
					}
				}
				return list;
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="maskBytes"></param>
		public void Select(byte[] maskBytes)
		{
			// The mask length is sent in bits: a 12-byte mask gives 96. ToByte(int) keeps only the
			// low byte, so masks longer than 31 bytes wrap around.
			Write(ToCommand(CmdSelect, ToByte(0x01), ToInt(32), ToByte(maskBytes.Length * 8), ToByte(0), ToBytes(maskBytes)));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="password"></param>
		/// <param name="epcLength"></param>
		/// <param name="epcBytes"></param>
		/// <param name="bank"></param>
		/// <param name="offset"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		public byte[] Read(UInt32 password, UInt16 epcLength, byte[] epcBytes, Bank bank, UInt16 offset, UInt16 length)
		{
			// Field order is a 4-byte password, 2-byte epcLength, the EPC bytes, bank, 2-byte
			// offset and 2-byte length. epcLength is sent as given, not derived from epcBytes.
			return Write(ToCommand(CmdRead, ToInt(password), ToShort(epcLength), ToBytes(epcBytes), ToByte((byte)bank), ToShort(offset), ToShort(length)), r => r.Data);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="password"></param>
		/// <param name="epcLength"></param>
		/// <param name="epcBytes"></param>
		/// <param name="bank"></param>
		/// <param name="offset"></param>
		/// <param name="length"></param>
		/// <param name="data"></param>
		public void Write(UInt32 password, UInt16 epcLength, byte[] epcBytes, Bank bank, UInt16 offset, UInt16 length, byte[] data)
		{
			// Same prefix as Read, with the data bytes appended after length.
			Write(ToCommand(CmdWrite, ToInt(password), ToShort(epcLength), ToBytes(epcBytes), ToByte((byte)bank), ToShort(offset), ToShort(length), ToBytes(data)));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="password"></param>
		/// <param name="epcLength"></param>
		/// <param name="epcBytes"></param>
		/// <param name="region"></param>
		/// <param name="action"></param>
		public void Lock(UInt32 password, UInt16 epcLength, byte[] epcBytes, LockRegion region, LockAction action)
		{
			Write(ToCommand(CmdLock, ToInt(password), ToShort(epcLength), ToBytes(epcBytes), ToByte((byte)region), ToByte((byte)action)));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="password"></param>
		/// <param name="epcLength"></param>
		/// <param name="epcBytes"></param>
		public void Kill(UInt32 password, UInt16 epcLength, byte[] epcBytes)
		{
			Write(ToCommand(CmdKill, ToInt(password), ToShort(epcLength), ToBytes(epcBytes)));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public byte GetBattery()
		{
			return Write(ToCommand(CmdGetBattery), r => r.Data[0]);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="status"></param>
		public void SetBeep(byte status)
		{
			Write(ToCommand(CmdSetBeep, ToByte(status)));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public byte GetBeep()
		{
			return Write(ToCommand(CmdGetBeep), r => r.Data[0]);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="name"></param>
		public void SetName(string name)
		{
			Write(ToCommand(CmdSetName, ToBytes(name)));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="password"></param>
		/// <param name="epcLength"></param>
		/// <param name="epcBytes"></param>
		/// <returns></returns>
		public byte[] ReadTagTemperature(UInt32 password, UInt16 epcLength, byte[] epcBytes)
		{
			var result = Write(ToCommand(CmdReadTagTemperature, ToInt(password), ToShort(epcLength), ToBytes(epcBytes)), r => r.Data);
			// A reply shorter than two bytes, or one starting with two zero bytes, is treated as a
			// read failure.
			if (result.Length < 2 || (result[0] == 0 && result[1] == 0)) // no data returned
			{
				throw new ReaderException(rm.GetString("err_read"));
			}
			return result;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="channel"></param>
		public void SetChannel(byte channel)
		{
			// The channel is followed by a fixed zero byte.
			Write(ToCommand(CmdSetChannel, ToByte(channel), ToByte(0)));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public byte GetChannel()
		{
			return Write(ToCommand(CmdGetChannel), r => r.Data[0]);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="leftStatus"></param>
		/// <param name="middleStatus"></param>
		/// <param name="rightStatus"></param>
		public void SetLightIndicator(byte leftStatus, byte middleStatus, byte rightStatus)
		{
			Write(ToCommand(CmdSetLight, ToBytes(new byte[] { leftStatus, middleStatus, rightStatus })));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public byte[] GetLightIndicator()
		{
			// A reply with fewer than three data bytes throws IndexOutOfRangeException here.
			return Write(ToCommand(CmdGetLight), r => new[] { r.Data[0], r.Data[1], r.Data[2] });
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="serialNumber"></param>
		public void SetSerialNumber(byte[] serialNumber)
		{
			Write(ToCommand(CmdSetSerialNumber, ToBytes(serialNumber)));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public byte[] GetSerialNumber()
		{
			return Write(ToCommand(CmdGetSerialNumber), r => r.Data);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="action"></param>
		/// <returns></returns>
		public byte ControlPA(byte action)
		{
			return Write(ToCommand(CmdControlPA, ToByte(action)), r => r.Data[0]);
		}
	}
}
