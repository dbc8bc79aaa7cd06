using System;
using System.Net;

namespace AlviRel.Helpers
{
	/// <summary>
	/// A WebClient that accepts gzip and deflate answers and unpacks them.
	/// </summary>
	public class GZipWebClient : WebClient
	{
		protected override WebRequest GetWebRequest(Uri address)
		{
			var request = base.GetWebRequest(address);
			if (request is HttpWebRequest httpRequest)
			{
				httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			}
			return request;
		}
	}
}
