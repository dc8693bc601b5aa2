using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Reader.BU01.Tests.ReaderFixture;

namespace Reader.BU01.Tests
{
	public class ReaderTests : IClassFixture<ReaderFixture>
	{
		readonly ReaderFixture fixture;
		readonly IReader reader;

		public ReaderTests(ReaderFixture fixture)
		{
			this.fixture = fixture;
			reader = fixture.Reader;
		}

		/// <summary>
		/// Accepts any exception type and returns only its message, which the tests compare as
		/// text.
		/// </summary>
		static string Fails(Action action)
		{
			return Assert.ThrowsAny<Exception>(action).Message;
		}

		/// <summary>
		/// EPC length in bytes: two hex digits per byte, so 24 digits give 12.
		/// </summary>
		static ushort Length(string epc)
		{
			return (ushort)(epc.Length / 2);
		}

		string[] InventoryEpcs()
		{
			return reader.Inventory().Select(t => t.EpcString).ToArray();
		}

		[Fact]
		public void CloseLetsThePortGoAndOpenTakesItAgain()
		{
			// The same port is reopened afterwards because the reader is shared with every other
			// test in the class.
			reader.Close();
			Assert.ThrowsAny<InvalidOperationException>(() => reader.GetVersion());
			reader.Open(fixture.Ports.ReaderEnd);
			Assert.EndsWith("V1.0", reader.GetVersion());
		}

		[Fact]
		public void GetVersion()
		{
			Assert.Matches("^BU01.* V1.0$", reader.GetVersion());
		}

		[Fact]
		public void SetNameShowsInTheVersion()
		{
			reader.SetName("BU01-Gate");
			Assert.Equal("BU01-Gate V1.0", reader.GetVersion());
			reader.SetName("BU01");
		}

		[Fact]
		public void SetAndGetArea()
		{
			reader.SetArea(Area.US2);
			Assert.Equal(Area.US2, reader.GetArea());
		}

		[Fact]
		public void SetAndGetQueryParameters()
		{
			reader.SetQueryParameters(2, 1, 7);
			var parameters = reader.GetQueryParameters();
			Assert.Equal(new byte[] { 2, 1, 7 }, new[] { parameters.Session, parameters.Target, parameters.Q });
		}

		[Fact]
		public void SetAndGetPower()
		{
			reader.SetPower(22);
			Assert.Equal(22, reader.GetPower());
		}

		[Fact]
		public void SetAndGetChannel()
		{
			reader.SetChannel(9);
			Assert.Equal(9, reader.GetChannel());
		}

		[Fact]
		public void InventoryReportsEachTagWithPcEpcAndRssi()
		{
			var tag = reader.Inventory().Single(t => t.EpcString == SensorEpc);
			Assert.Equal(SensorEpc.ToHex(), tag.Epc);
			Assert.Equal("3000", tag.PcString);
			Assert.InRange(tag.Rssi, -120, 0);
			Assert.Contains(PlainEpc, InventoryEpcs());
		}

		[Fact]
		public void SelectLimitsInventoryToTheMask()
		{
			// Only SensorEpc begins with E200; the empty mask afterwards lets every tag answer
			// again for the other tests.
			reader.Select("E200".ToHex());
			Assert.Equal(new[] { SensorEpc }, InventoryEpcs());
			reader.Select(new byte[0]);
			Assert.Contains(PlainEpc, InventoryEpcs());
		}

		[Fact]
		public void ReadTagMemory()
		{
			// Words 0 and 1 of the EPC bank hold CRC and PC, so the EPC itself is words 2 to 7.
			Assert.Equal(SensorEpc.ToHex(), reader.Read(0, Length(SensorEpc), SensorEpc.ToHex(), Bank.Epc, 2, 6));
		}

		[Fact]
		public void WriteTagMemory()
		{
			reader.Write(0, Length(PlainEpc), PlainEpc.ToHex(), Bank.User, 1, 2, "CAFEBABE".ToHex());
			// Word 0 was never written, so it reads 0000 ahead of the two written words.
			Assert.Equal("0000CAFEBABE", reader.Read(0, Length(PlainEpc), PlainEpc.ToHex(), Bank.User, 0, 3).ToHex());
		}

		[Fact]
		public void LockRefusesWritesUntilUnlockAndLockPermForGood()
		{
			var epc = LockEpc.ToHex();
			// Reserved words 2 and 3 are the access password; once it is nonzero, each later
			// command on this tag must send it.
			reader.Write(0, Length(LockEpc), epc, Bank.Rfu, 2, 2, "12345678".ToHex());
			reader.Lock(0x12345678, Length(LockEpc), epc, LockRegion.User, LockAction.Lock);
			Assert.Equal("Operation failedWrite failed", Fails(() => reader.Write(0x12345678, Length(LockEpc), epc, Bank.User, 0, 1, "0001".ToHex())));
			reader.Lock(0x12345678, Length(LockEpc), epc, LockRegion.User, LockAction.Unlock);
			reader.Write(0x12345678, Length(LockEpc), epc, Bank.User, 0, 1, "0001".ToHex());
			// A permanent lock can't be undone, so the Unlock below must fail.
			reader.Lock(0x12345678, Length(LockEpc), epc, LockRegion.Kill, LockAction.LockPerm);
			Assert.Equal("Operation failedLock failed", Fails(() => reader.Lock(0x12345678, Length(LockEpc), epc, LockRegion.Kill, LockAction.Unlock)));
		}

		[Fact]
		public void KillSilencesTheTag()
		{
			var epc = KillEpc.ToHex();
			reader.Write(0, Length(KillEpc), epc, Bank.Rfu, 0, 2, "0000002A".ToHex());
			reader.Kill(0x2A, Length(KillEpc), epc);
			Assert.DoesNotContain(KillEpc, InventoryEpcs());
		}

		[Fact]
		public void ReadTagTemperature()
		{
			Assert.Equal(new byte[] { 0x09, 0x2E }, reader.ReadTagTemperature(0, Length(SensorEpc), SensorEpc.ToHex()));	// 23.50 °C
			Assert.Equal("Read failed", Fails(() => reader.ReadTagTemperature(0, Length(PlainEpc), PlainEpc.ToHex())));
		}

		[Fact]
		public void GetBattery()
		{
			Assert.InRange(reader.GetBattery(), 1, 100);
		}

		[Fact]
		public void SetAndGetBeep()
		{
			reader.SetBeep(0);
			Assert.Equal(0, reader.GetBeep());
		}

		[Fact]
		public void SetAndGetLightIndicator()
		{
			reader.SetLightIndicator(1, 0, 2);
			Assert.Equal(new byte[] { 1, 0, 2 }, reader.GetLightIndicator());
		}

		[Fact]
		public void SetAndGetSerialNumber()
		{
			reader.SetSerialNumber("20261210".ToHex());
			Assert.Equal("20261210", reader.GetSerialNumber().ToHex());
		}

		[Fact]
		public void ControlPASwitchesTheTagsOffAndOn()
		{
			// ControlPA returns the state it set; PA is switched back on because the fixture is
			// shared.
			Assert.Equal(0, reader.ControlPA(0));
			Assert.Empty(reader.Inventory());
			Assert.Equal(1, reader.ControlPA(1));
			Assert.Contains(SensorEpc, InventoryEpcs());
		}

		[Fact]
		public void ErrorRepliesBecomeExceptions()
		{
			Assert.Equal("Operation failedRead failed", Fails(() => reader.Read(0, 2, "0BAD".ToHex(), Bank.Epc, 2, 1)));
			Assert.Equal("Operation failed", Fails(() => reader.SetPower(40)));
		}

		[Fact]
		public async Task NoAnswerTimesOutAndASecondCallMeanwhileIsBusy()
		{
			// Nothing answers on this pair's device end unless the test writes to it.
			using (var ports = new PortPair())
			using (var device = new SerialPort(ports.DeviceEnd) { ReadTimeout = 2000 })
			{
				var silent = ReaderFactory.Create();
				silent.Open(ports.ReaderEnd);
				device.Open();
				var watch = Stopwatch.StartNew();
				var first = Task.Run(() => silent.GetVersion());
				// Lets the first call send and start waiting, so the second call finds the reader
				// busy.
				Thread.Sleep(500);
				Assert.Equal("Busy", Fails(() => silent.GetBattery()));
				Assert.Equal("Time is out", (await Assert.ThrowsAnyAsync<Exception>(() => first)).Message);
				Assert.InRange(watch.ElapsedMilliseconds, 1900, 4000);

				// the late version reply is dropped; a frame with a bad CRC is skipped, and the good one after it is the answer
				device.Write("BB01030009425530312056302E397E6BE7".ToHex(), 0, 17);
				Thread.Sleep(300);
				device.DiscardInBuffer();
				var battery = Task.Run(() => silent.GetBattery());
				// A battery command carries no data, so its frame is 8 bytes: 0xBB, type, command,
				// two length bytes, 0x7E and two CRC bytes.
				for (int i = 0; i < 8; i++) device.ReadByte();
				// Two 9-byte frames, each with one data byte 0x32, which is 50.
				device.Write("BB01E20001327E0000BB01E20001327EFFA1".ToHex(), 0, 18);
				Assert.Equal(50, await battery);
				silent.Close();
			}
		}
	}

	public class UtilsTests
	{
		[Fact]
		public void ToHexBothWays()
		{
			// The separator follows every byte, the last one included; parsing accepts lowercase
			// and spaces, but an odd digit count throws.
			Assert.Equal("0A FF ", new byte[] { 0x0A, 0xFF }.ToHex(" "));
			Assert.Equal(new byte[] { 0x0A, 0xFF }, "0a FF".ToHex());
			Assert.Throws<FormatException>(() => "0AF".ToHex());
		}
	}
}
