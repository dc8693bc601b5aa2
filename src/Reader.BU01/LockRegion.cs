namespace Reader.BU01
{
	/// <summary>
	/// 
	/// </summary>
	public enum LockRegion : byte
	{
		/// <summary>
		/// 
		/// </summary>
		Epc = 0,
		/// <summary>
		/// 
		/// </summary>
		User = 1,
		/// <summary>
		/// 
		/// </summary>
		Access = 2,
		/// <summary>
		/// 
		/// </summary>
		Kill = 3,
	}
}
