/*
 * Decodes one inventory reply into PC, EPC and a signal value. The data is 2 PC bytes, then the
 * EPC, then four bytes for RSSI.
 */
using System;

namespace Reader.BU01
{
	/// <summary>
	/// 
	/// </summary>
	public class Tag
	{
		/// <summary>
		/// 
		/// </summary>
		public byte[] Pc { get; }
		/// <summary>
		/// 
		/// </summary>
		public byte[] Epc { get; }
		/// <summary>
		/// 
		/// </summary>
		public Double Rssi { get; }
		/// <summary>
		/// 
		/// </summary>
		public string PcString { get => Pc.ToHex(""); }
		/// <summary>
		/// 
		/// </summary>
		public string EpcString { get => Epc.ToHex(""); }
		internal Tag(byte[] bytes)
		{
			if (bytes == null || bytes.Length < 6)
			{
				throw new ArgumentException("bytes");
			}
			this.Pc = new byte[2];
			Array.Copy(bytes, 0, Pc, 0, Pc.Length);
			// The EPC is everything between the 2 PC bytes and the last 4 bytes; 18 bytes give a
			// 12-byte EPC.
			this.Epc = new byte[bytes.Length - 6];
			Array.Copy(bytes, 2, Epc, 0, Epc.Length);
			this.Rssi = CalcTagRssi(bytes, bytes.Length - 4);
		}

		private double CalcTagRssi(byte[] Data, int offset)
		{
			double result;

			int i_value = Data[offset];
			int q_value = Data[offset + 1];
			int a_value = Data[offset + 2];
			int u_value = Data[offset + 3];
			// For each pair, the code takes 20·log10 of the first byte and subtracts the second
			// byte plus 33 and 30. The results are added as amplitudes and turned back into dB.
			// With i = q = 100 and a = u = 0, each gives -23 and the sum is about -20. A zero raw
			// byte contributes nothing, and if both are zero the result is -Infinity.
			double Volt_A = 20 * Math.Log10(i_value) - a_value - 33 - 30;
			double Volt_U = 20 * Math.Log10(q_value) - u_value - 33 - 30;

			Volt_A = Math.Pow(10, (Volt_A / 20));
			Volt_U = Math.Pow(10, (Volt_U / 20));
			result = Math.Sqrt((Math.Pow(Volt_A, 2) + (Math.Pow(Volt_U, 2))));
			return 20 * Math.Log10(result);
		}
	}
}
