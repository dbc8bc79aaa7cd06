/*
 * String helpers: an uppercase-hex MD5 digest, a digit check, escaping of path-unsafe characters
 * into braced placeholder tokens and back, numeric version comparison, case-insensitive token
 * matching, and localization lookup. The escape and unescape methods share one lazily built table
 * of character and placeholder pairs.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using ManagedBass;
using AlviRel.Data.API.Service;

namespace AlviRel.Helpers
{
	public static class StringAdditions
	{
		/// <summary>
		/// Each of the 16 hash bytes becomes two uppercase hex digits, so the result is always 32
		/// characters long.
		/// </summary>
		public static String CreateMD5(this String str)
		{
			using (var md5 = MD5.Create())
			{
				var bytes = Encoding.UTF8.GetBytes(str);
				var hash = md5.ComputeHash(bytes);

				// Add MD5 data to stringbuilder
				var sb = new StringBuilder();
				for (var i = 0; i < hash.Length; i++)
				{
					sb.Append(hash[i].ToString("X2"));
				}

				// Return MD5 hash
				return sb.ToString();
			}
		}

		/// <summary>
		/// Accepts only digits, spaces and hyphens: "555-12 34" gives true and "12a" gives false,
		/// while an empty string gives true.
		/// </summary>
		public static bool IsDigitsOrWhitespaceOnly(this string str)
		{
			foreach (char c in str)
			{
				if ((c < '0' || c > '9') && c != ' ' && c != '-')
					return false;
			}

			return true;
		}

		private static DSHelpers.Bictionary<string, string> _illegalChars;
		/// <summary>
		/// Built on first access; each Add pairs a character with a placeholder, such as ":" with
		/// "{{cln}}".
		/// </summary>
		private static DSHelpers.Bictionary<string, string> IllegalChars
		{
			get
			{
				if (_illegalChars == null)
				{
					_illegalChars = new DSHelpers.Bictionary<String, String>();

					_illegalChars.Add("<", "{{brcktlft}}");
					_illegalChars.Add(">", "{{brcktrght}}");
					_illegalChars.Add(":", "{{cln}}");
					_illegalChars.Add("\"", "{{qt}}");
					_illegalChars.Add("/", "{{slsh}}");
					_illegalChars.Add("\\", "{{bckslsh}}");
					_illegalChars.Add("|", "{{br}}");
					_illegalChars.Add("?", "{{qstn}}");
					_illegalChars.Add("*", "{{str}}");

					_illegalChars.Add("#", "{{hsh}}");
					_illegalChars.Add("+", "{{pls}}");
					_illegalChars.Add(",", "{{cmm}}");
					_illegalChars.Add(";", "{{smcln}}");
					_illegalChars.Add("=", "{{eqls}}");
					_illegalChars.Add("[", "{{sqrbrcktlft}}");
					_illegalChars.Add("]", "{{sqrbrcktrght}}");
				}
				return _illegalChars;
			}
		}

		public static string EscapeIllegalPathCharacters(string str)
		{
			if (str == null)
				return null;

			var res = (string)str.Clone();
			// Escaping replaces along Forward, while UnescapeIllegalPathCharacters walks Backward
			// over the same pairs.
			foreach (var k in IllegalChars.Forward)
			{
				res = res.Replace(k.Key, k.Value);
			}
			return res;
		}

		public static string UnescapeIllegalPathCharacters(string str)
		{
			if (str == null)
				return null;

			var res = (string)str.Clone();
			foreach (var k in IllegalChars.Backward)
			{
				res = res.Replace(k.Key, k.Value);
			}
			return res;
		}

		/// <summary>
		/// Splits both strings on dots, pads the shorter list with "0" and compares the parts as
		/// integers, so "1.10" against "1.2" is positive and "1.2" against "1.2.0" is 0. At the
		/// first part that is not an integer, the whole strings are compared with String.CompareTo
		/// instead. A null argument or a caught exception gives 0.
		/// </summary>
		public static int CompareVersionString(this string s1, string s2)
		{
			if (s1 == null || s2 == null)
				return 0;

			try
			{
				var parts1 = new List<string>(s1.Split('.'));
				var parts2 = new List<string>(s2.Split('.'));

				// normalize the arrays to same amount of items
				while (parts1.Count < parts2.Count)
					parts1.Add("0");
				while (parts2.Count < parts1.Count)
					parts2.Add("0");

				// try comparing items as int
				for (var i = 0; i < parts1.Count; ++i)
				{
					int a, b;
					// if at this element items are still equal, continue comparing
					if (Int32.TryParse(parts1[i], out a) && Int32.TryParse(parts2[i], out b))
					{
						if (a.CompareTo(b) == 0)
							continue;
						return a.CompareTo(b);
					}

					// compare items as strings if they cannot be converted to int
					return s1.CompareTo(s2);
				}
			}
			catch (Exception e)
			{
				ExceptionHandler.LogException(e, false);
			}

			return 0;
		}

		/// <summary>
		/// A needle matches only as whole space-separated words, ignoring case: "rock" matches
		/// "hard rock" or "rock" but not "rocky". Empty needles are skipped.
		/// </summary>
		public static bool StringWordMatchesAnyTokens(this string haystack, string[] needles)
		{
			if (haystack == null)
				return false;

			haystack = haystack.ToLowerInvariant();
			foreach (var n in needles)
			{
				if (n.Length <= 0)
					continue;

				if (haystack.Equals(n.ToLowerInvariant()) ||
					haystack.Contains(" " + n.ToLowerInvariant() + " ") ||
					haystack.StartsWith(n.ToLowerInvariant() + " ") ||
					haystack.EndsWith(" " + n.ToLowerInvariant()))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Uses the same whole-word rule, but every non-empty needle must match; an empty needle
		/// array gives true.
		/// </summary>
		public static bool StringWordMatchesAllTokens(this string haystack, string[] needles)
		{
			if (haystack == null)
				return false;

			haystack = haystack.ToLowerInvariant();
			foreach (var n in needles)
			{
				if (n.Length <= 0)
					continue;

				if (!haystack.Equals(n.ToLowerInvariant()) &&
					!haystack.Contains(" " + n.ToLowerInvariant() + " ") &&
					!haystack.StartsWith(n.ToLowerInvariant() + " ") &&
					!haystack.EndsWith(" " + n.ToLowerInvariant()))
				{
					return false;
				}
			}

			return true;
		}
		/// <summary>
		/// Uses plain substring matching, so "rock" also matches "rocky".
		/// </summary>
		public static bool StringContainsAnyTokens(string haystack, string[] needles)
		{
			if (haystack == null)
				return false;

			haystack = haystack.ToLowerInvariant();
			foreach (var n in needles)
			{
				if (n.Length <= 0)
					continue;

				if (haystack.Contains(n.ToLowerInvariant()))
					return true;
			}

			return false;
		}
		/// <summary>
		/// Every non-empty needle must occur as a substring; an empty needle array gives true.
		/// </summary>
		public static bool StringContainsAllTokens(string haystack, string[] needles)
		{
			if (haystack == null)
				return false;

			haystack = haystack.ToLowerInvariant();
			foreach (var n in needles)
			{
				if (n.Length <= 0)
					continue;

				if (!haystack.Contains(n.ToLowerInvariant()))
					return false;
			}

			return true;
		}

		public static String Translate(this String key)
		{
			return Localization.Localizer.Instance.Localize(key);
		}
	}
}
