using System;
using ManagedBass;

namespace AlviRel.Helpers
{
	public static class BassHelpers
	{
		/// <summary>
		/// A decoding stream from an address that is not a local file.
		/// </summary>
		public static int StreamCreateUrlSL(string url, int offset, BassFlags flags, DownloadProcedure procedure, IntPtr user)
		{
			return Bass.CreateStream(url, offset, flags, procedure, user);
		}
	}
}
