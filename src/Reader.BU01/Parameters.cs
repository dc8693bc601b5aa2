namespace Reader.BU01
{
	/// <summary>
	/// Query parameters 
	/// </summary>
	public class Parameters
	{
		/// <summary>
		/// 
		/// </summary>
		public byte Session { get; private set; }
		/// <summary>
		/// 
		/// </summary>
		public byte Target { get; private set; }
		/// <summary>
		/// 
		/// </summary>
		public byte Q { get; private set; }

		/// <summary>
		/// Holds values already unpacked from the reply bits, not the raw bytes.
		/// </summary>
		public Parameters(byte session, byte target, byte q)
		{
			this.Session = session;
			this.Target = target;
			this.Q = q;
		}
	}
}
