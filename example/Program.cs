/*
 * Opens the reader on the port named by the first argument, prints its version and each tag found,
 * then reads six TID words of the first tag.
 */
using System;
using Reader.BU01;

namespace Example
{
	class Program
	{
		static void Main(string[] args)
		{
			IReader reader = ReaderFactory.Create();
			reader.Open(args[0]);
			Console.WriteLine("Version: " + reader.GetVersion());
			var tags = reader.Inventory();
			foreach (var tag in tags)
			{
				Console.WriteLine("EPC {0}  RSSI {1:F1}", tag.EpcString, tag.Rssi);
			}
			if (tags.Count > 0)
			{
				var tid = reader.Read(0, (UInt16)tags[0].Epc.Length, tags[0].Epc, Bank.Tid, 0, 6);
				Console.WriteLine("TID of the first tag: " + tid.ToHex(" "));
			}
			reader.Close();
		}
	}
}
