/*
 * Converts absolute file paths to file URIs and back, and reads file names and query parameters
 * from URIs.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;

namespace AlviRel.Helpers
{
	public static class UriAdditions
	{
		public static Uri UriFromAbsolutePath(string path)
		{
			if (path == null)
				return null;

			try
			{
				// An empty host gives a local file URI; construction errors are logged and null is
				// returned.
				var ub = new UriBuilder { Scheme = Uri.UriSchemeFile, Host = "", Path = path };

				return ub.Uri;
			}
			catch (Exception e)
			{
				ExceptionHandler.LogException(e, false);
			}

			return null;
		}

		public static string FullPath(this Uri uri)
		{
			if (uri == null || uri.IsFile == false)
				return "";

			string path = Uri.UnescapeDataString(uri.LocalPath);
			// Any fragment, including its leading "#", is unescaped and appended, so text after a
			// "#" stays part of the returned path.
			string fragment = Uri.UnescapeDataString(uri.Fragment);

			return path + fragment;
		}

		public static string FileName(Uri uri)
		{
			if (uri == null)
				return "";

			return Path.GetFileName(FullPath(uri));
		}

		public static NameValueCollection GetParameters(Uri uri)
		{
			return HttpUtility.ParseQueryString(uri.Query);
		}
	}
}
