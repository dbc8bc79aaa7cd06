/*
 * Marker attribute for any target, carrying AllMembers and Conditional flags.
 */
using System;

namespace CalneZa
{
	[AttributeUsage(AttributeTargets.All)]
	public class PreserveAttribute : Attribute
	{
		public PreserveAttribute()
		{
		}
		public bool AllMembers { get; set; }

		public bool Conditional { get; set; }
	}
}
