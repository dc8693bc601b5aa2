// A stand-in for the BU01 UHF RFID reader device, not the device itself: it plays the reader on the
// far end of a pseudo-terminal pair made by socat, so that the Reader.BU01 library can run without one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Reader.BU01;

namespace ReaderDevice
{
	/// <summary>
	/// A tag in the field: the four memory banks of EPC Gen2, the locks of its regions, and its temperature sensor.
	/// </summary>
	class DeviceTag
	{
		/// <summary>Reserved, EPC, TID, User</summary>
		public byte[][] Banks;
		/// <summary>by lock region (Epc, User, Access, Kill): 0 unlocked, 1 locked, 2 locked for good</summary>
		public byte[] Locks = new byte[4];
		public double? Temperature;
		public bool Killed;

		public DeviceTag(byte[] epc, int index, double? temperature)
		{
			var epcBank = new byte[4 + epc.Length];
			epcBank[2] = (byte)(epc.Length / 2 << 3);	// PC: EPC length in words << 11
			epc.CopyTo(epcBank, 4);
			ushort crc = (ushort)~Crc16.Calc(epcBank, 2, epcBank.Length - 2);
			epcBank[0] = (byte)(crc >> 8);
			epcBank[1] = (byte)crc;
			byte[] tid = { 0xE2, 0x00, 0x34, 0x12, 0x01, 0x6E, 0xFE, 0x00, 0x00, 0x00, 0x00, (byte)(index + 1) };
			Banks = new[] { new byte[8], epcBank, tid, new byte[32] };
			Temperature = temperature;
		}

		public byte[] Epc
		{
			get { return Banks[1].Skip(4).ToArray(); }
		}

		/// <summary>the kill password (word 0) or the access password (word 2)</summary>
		public uint Password(int word)
		{
			return ToUInt(Banks[0], word * 2);
		}

		public static uint ToUInt(byte[] bytes, int offset)
		{
			return (uint)(bytes[offset] << 24 | bytes[offset + 1] << 16 | bytes[offset + 2] << 8 | bytes[offset + 3]);
		}
	}

	class Refusal : Exception
	{
		public byte Code { get; }

		public Refusal(byte code)
		{
			Code = code;
		}
	}

	/// <summary>
	/// Plays the BU01 reader on a serial port: answers each command frame as the reader would.
	/// </summary>
	public class Device
	{
		static readonly byte[] Empty = new byte[0];
		readonly SerialPort port;
		readonly List<DeviceTag> tags = new List<DeviceTag>();
		volatile bool running;
		string name = "BU01";
		byte area = 0x31, channel, beep = 1, battery = 87;
		ushort power = 260;
		bool paOn = true;
		byte[] query = { 0xE0, 0x20 }, light = new byte[3], serialNumber = Empty, mask = Empty;

		/// <param name="portName">the device's end of the pseudo-terminal pair</param>
		/// <param name="tagArgs">one tag each: its EPC in hex, and for a tag with a temperature sensor ':' and degrees Celsius</param>
		public Device(string portName, IEnumerable<string> tagArgs)
		{
			port = new SerialPort(portName);
			foreach (var arg in tagArgs)
			{
				var parts = arg.Split(':');
				double? temperature = parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : null;
				tags.Add(new DeviceTag(Convert.FromHexString(parts[0]), tags.Count, temperature));
			}
		}

		public void Start()
		{
			port.Open();
			running = true;
			new Thread(Run) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			running = false;
			port.Close();
		}

		void Run()
		{
			var frame = new List<byte>();
			while (running)
			{
				int b;
				try
				{
					b = port.ReadByte();
				}
				catch (Exception) when (!running)
				{
					return;
				}
				if (frame.Count == 0 && b != 0xBB) continue;
				frame.Add((byte)b);
				if (frame.Count < 5 || frame.Count < (frame[3] << 8 | frame[4]) + 8) continue;
				Handle(frame.ToArray());
				frame.Clear();
			}
		}

		void Handle(byte[] frame)
		{
			Console.WriteLine("<== " + Convert.ToHexString(frame));
			byte command = frame[2];
			byte[] data = frame.Skip(5).Take(frame.Length - 8).ToArray();
			try
			{
				if (frame[frame.Length - 3] != 0x7E || (frame[frame.Length - 2] << 8 | frame[frame.Length - 1]) != Crc16.Calc(frame, 1, frame.Length - 3))
				{
					throw new Refusal(0xFF);
				}
				if (command == 0x22)
				{
					Inventory();
				}
				else
				{
					Send(0x01, command, Answer(command, data));
				}
			}
			catch (Refusal refusal)
			{
				Send(0x01, 0xFF, new[] { refusal.Code });
			}
		}

		void Send(byte type, byte command, byte[] data)
		{
			var bytes = new List<byte> { 0xBB, type, command, (byte)(data.Length >> 8), (byte)data.Length };
			bytes.AddRange(data);
			bytes.Add(0x7E);
			ushort crc = Crc16.Calc(bytes, 1, bytes.Count - 1);
			bytes.Add((byte)(crc >> 8));
			bytes.Add((byte)crc);
			port.Write(bytes.ToArray(), 0, bytes.Count);
		}

		static void Refuse(bool condition, byte code)
		{
			if (condition) throw new Refusal(code);
		}

		void Inventory()
		{
			var found = tags.Where(t => paOn && !t.Killed && t.Epc.Take(mask.Length).SequenceEqual(mask)).ToList();
			Refuse(found.Count == 0, 0x15);
			for (int i = 0; i < found.Count; i++)
			{
				byte[] signal = { 0x60, (byte)(0x40 + i), 0x0C, 0x0E };	// I, Q, A, U
				Send((byte)(i < found.Count - 1 ? 0x02 : 0x03), 0x22, found[i].Banks[1].Skip(2).Concat(signal).ToArray());
			}
		}

		/// <summary>
		/// The tag that a command addresses (access password, EPC length, EPC), checked against its password.
		/// </summary>
		DeviceTag Find(byte[] data, byte code, out int next, bool access = true)
		{
			int length = data[4] << 8 | data[5];
			var epc = data.Skip(6).Take(length).ToArray();
			var tag = tags.FirstOrDefault(t => !t.Killed && t.Epc.SequenceEqual(epc));
			Refuse(tag == null, code);
			uint password = DeviceTag.ToUInt(data, 0);
			Refuse(access && tag.Password(2) != 0 && tag.Password(2) != password, code);
			next = 6 + length;
			return tag;
		}

		/// <summary>
		/// The bank, byte offset and byte count of a Read or Write (bank, word offset, word count).
		/// </summary>
		static byte[] Words(DeviceTag tag, byte[] data, int at, byte code, out int offset, out int count)
		{
			var bank = tag.Banks[data[at]];
			offset = 2 * (data[at + 1] << 8 | data[at + 2]);
			count = 2 * (data[at + 3] << 8 | data[at + 4]);
			Refuse(offset + count > bank.Length, code);
			return bank;
		}

		/// <summary>
		/// The lock region of a word: Epc, User, Access or Kill; -1 for none (TID).
		/// </summary>
		static int Region(byte bank, int word)
		{
			switch (bank)
			{
				case 0: return word < 2 ? 3 : 2;
				case 1: return 0;
				case 3: return 1;
				default: return -1;
			}
		}

		byte[] Answer(byte command, byte[] data)
		{
			DeviceTag tag;
			int at, offset, count;
			byte[] bank;
			switch (command)
			{
				case 0x03:
					return Encoding.ASCII.GetBytes(name + " V1.0");
				case 0x06:
					return new[] { area };
				case 0x07:
					area = data[0];
					return Empty;
				case 0x0C:
					mask = data.Skip(7).Take(data[5] / 8).ToArray();
					return Empty;
				case 0x0D:
					return query;
				case 0x0E:
					query = data;
					return Empty;
				case 0x11:
					return new[] { channel };
				case 0x12:
					channel = data[0];
					return Empty;
				case 0x15:
					return new[] { (byte)(power >> 8), (byte)power };
				case 0x16:
					int tenths = data[0] << 8 | data[1];
					Refuse(tenths < 50 || tenths > 300, 0x0E);
					power = (ushort)tenths;
					return Empty;
				case 0x29:
					tag = Find(data, 0x99, out at);
					bank = Words(tag, data, at, 0x99, out offset, out count);
					return bank.Skip(offset).Take(count).ToArray();
				case 0x46:
					tag = Find(data, 0x10, out at);
					bank = Words(tag, data, at, 0x10, out offset, out count);
					var words = data.Skip(at + 5).ToArray();
					Refuse(words.Length != count, 0x10);
					for (int word = offset / 2; word < (offset + count) / 2; word++)
					{
						int region = Region(data[at], word);
						Refuse(region >= 0 && tag.Locks[region] != 0, 0x10);
					}
					words.CopyTo(bank, offset);
					return Empty;
				case 0x65:
					tag = Find(data, 0x12, out at, false);
					uint password = DeviceTag.ToUInt(data, 0);
					Refuse(password == 0 || password != tag.Password(0), 0x12);
					tag.Killed = true;
					return Empty;
				case 0x82:
					tag = Find(data, 0x13, out at);
					Refuse(tag.Locks[data[at]] == 2, 0x13);
					tag.Locks[data[at]] = data[at + 1];
					return Empty;
				case 0xE2:
					return new[] { battery };
				case 0xE3:
					beep = data[0];
					return Empty;
				case 0xE4:
					tag = Find(data, 0x99, out at);
					short hundredths = (short)Math.Round((tag.Temperature ?? 0) * 100);
					return new[] { (byte)(hundredths >> 8), (byte)hundredths };
				case 0xE5:
					name = Encoding.ASCII.GetString(data);
					return Empty;
				case 0xE6:
					return new[] { beep };
				case 0xE7:
					light = data;
					return Empty;
				case 0xE8:
					return light;
				case 0xE9:
					serialNumber = data;
					return Empty;
				case 0xEA:
					return serialNumber;
				case 0xEC:
					Refuse(data[0] > 1, 0x0E);
					paOn = data[0] == 1;
					return new[] { data[0] };
				default:
					throw new Refusal(0x18);
			}
		}

		static void Main(string[] args)
		{
			var device = new Device(args[0], args.Skip(1));
			device.Start();
			Console.WriteLine("BU01 stand-in on " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
