namespace Reader.BU01
{
	/// <summary>
	/// 
	/// </summary>
	public class ReaderFactory
	{
		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public static IReader Create()
		{
			// Each call returns a new, unopened reader with its own serial port.
			return new Reader();
		}
	}
}
