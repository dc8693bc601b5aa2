/*
 * Converts between byte arrays and hex text, as used for debug output and the Tag strings.
 */
using System;
using System.Text;

namespace Reader.BU01
{
	/// <summary>
	/// 
	/// </summary>
	public static class Utils
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="bytes"></param>
		/// <param name="padding"></param>
		/// <returns></returns>
		public static string ToHex(this byte[] bytes, string padding = "")
		{
			var builder = new StringBuilder();
			foreach (var i in bytes)
			{
				// Padding follows every byte including the last, so {0x0A, 0xFF} with " " gives
				// "0A FF ".
				builder.AppendFormat("{0:X2}{1}", i, padding);
			}
			return builder.ToString();
		}
		/// <summary>
		/// 
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public static byte[] ToHex(this string str)
		{
			// After spaces are removed, an odd length or a non-hex pair throws FormatException;
			// "0A FF" parses to {0x0A, 0xFF}.
			str = str.Replace(" ", "");
			if (str.Length % 2 != 0)
			{
				throw new FormatException();
			}
			var bytes = new byte[str.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = Convert.ToByte(str.Substring(i * 2, 2), 16);
			}
			return bytes;
		}
	}
}
