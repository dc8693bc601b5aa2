/*
 * Exception thrown for busy, timeout, operation and read failures.
 */
using System;

namespace Reader.BU01
{
	class ReaderException : Exception
	{
		public ReaderException(string message) : base(message)
		{
		}
	}
}
