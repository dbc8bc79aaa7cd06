using System;
using System.Globalization;

namespace AlviRel.Helpers
{
	/// <summary>
	/// A point in time in Unix seconds, kept as text in Application.Properties. No signing key is
	/// held here, so the text is the plain number; text that does not parse gives no timestamp.
	/// </summary>
	public class SignedTimestamp
	{
		public SignedTimestamp(long timestamp)
		{
			Timestamp = timestamp;
		}

		public long Timestamp { get; }

		public DateTime ToDateTime()
		{
			return DateTimeOffset.FromUnixTimeSeconds(Timestamp).LocalDateTime;
		}

		public override string ToString()
		{
			return Timestamp.ToString(CultureInfo.InvariantCulture);
		}

		public static SignedTimestamp FromString(string value)
		{
			return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var timestamp) ? new SignedTimestamp(timestamp) : null;
		}
	}
}
