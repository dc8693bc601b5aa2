using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ReaderDevice;

namespace Reader.BU01.Tests
{
	/// <summary>
	/// A pseudo-terminal pair made by socat: the reader's end and the device's end.
	/// </summary>
	public sealed class PortPair : IDisposable
	{
		readonly Process socat;
		public string ReaderEnd { get; }
		public string DeviceEnd { get; }

		public PortPair()
		{
			ReaderEnd = Path.Combine(Path.GetTempPath(), "bu01-" + Guid.NewGuid().ToString("N"));
			DeviceEnd = ReaderEnd + "-device";
			// Two raw pseudo-terminals without echo, joined by socat and reached through the two
			// link paths.
			socat = Process.Start("socat", $"pty,raw,echo=0,link={ReaderEnd} pty,raw,echo=0,link={DeviceEnd}");
			// Waits at most 100 × 50 ms = 5 s for both links, then goes on without throwing.
			for (int i = 0; i < 100 && !(File.Exists(ReaderEnd) && File.Exists(DeviceEnd)); i++)
			{
				Thread.Sleep(50);
			}
		}

		public void Dispose()
		{
			socat.Kill();
			socat.WaitForExit();
			File.Delete(ReaderEnd);
			File.Delete(DeviceEnd);
		}
	}

	/// <summary>
	/// The stand-in device with the tests' own tags on one end of a pair, and a reader opened on the other.
	/// </summary>
	public sealed class ReaderFixture : IDisposable
	{
		public const string SensorEpc = "E2000017221101441890ABCD";
		public const string PlainEpc = "300833B2DDD9014000000000";
		public const string LockEpc = "3000000000000000000000AA";
		public const string KillEpc = "3000000000000000000000BB";
		/// <summary>
		/// Property initializers run before the constructor body, so the ports exist when DeviceEnd
		/// is passed.
		/// </summary>
		public PortPair Ports { get; } = new PortPair();
		public IReader Reader { get; } = ReaderFactory.Create();
		readonly Device device;

		public ReaderFixture()
		{
			// Only the sensor tag reads 23.5 °C; the other three have no temperature.
			device = new Device(Ports.DeviceEnd, new[] { SensorEpc + ":23.5", PlainEpc, LockEpc, KillEpc });
			device.Start();
			Reader.Open(Ports.ReaderEnd);
		}

		public void Dispose()
		{
			Reader.Close();
			device.Stop();
			// The ports go last, since socat holds both pseudo-terminals until it is killed.
			Ports.Dispose();
		}
	}
}
