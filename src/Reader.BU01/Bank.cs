namespace Reader.BU01
{
	/// <summary>
	/// 
	/// </summary>
	public enum Bank : byte
	{
		/// <summary>
		/// 
		/// </summary>
		Rfu = 0x00,
		/// <summary>
		/// 
		/// </summary>
		Epc = 0x01,
		/// <summary>
		/// 
		/// </summary>
		Tid = 0x02,
		/// <summary>
		/// 
		/// </summary>
		User = 0x03
	}
}
