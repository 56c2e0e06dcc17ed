/*
 * Exception type carrying a licence error message.
 */
using System;

namespace QUASAREL.Core
{
	public class NotLicenceException : Exception
	{
		public NotLicenceException(string message):base(message)
		{
			
		}
	}
}
