namespace Reader.BU01
{
	/// <summary>
	/// 
	/// </summary>
	public enum LockAction : byte
	{
		/// <summary>
		/// 
		/// </summary>
		Unlock = 0,
		/// <summary>
		/// 
		/// </summary>
		Lock = 1,
		/// <summary>
		/// 
		/// </summary>
		LockPerm = 2,
	}
}
