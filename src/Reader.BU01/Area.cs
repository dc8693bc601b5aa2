namespace Reader.BU01
{
	/// <summary>
	/// 
	/// </summary>
	public enum Area : byte
	{
		/// <summary>
		/// 
		/// </summary>
		Europe = 0x31,
		/// <summary>
		/// 
		/// </summary>
		Korea = 0x11,
		/// <summary>
		/// 
		/// </summary>
		US1 = 0x21,
		/// <summary>
		/// 
		/// </summary>
		US2 = 0x22,
		/// <summary>
		/// 
		/// </summary>
		Japan = 0x41,
		/// <summary>
		/// 
		/// </summary>
		China2 = 0x52,
		/// <summary>
		/// 
		/// </summary>
		China1 = 0x51,
	}
}
