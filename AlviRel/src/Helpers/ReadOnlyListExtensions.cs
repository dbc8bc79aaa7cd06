using System.Collections.Generic;

namespace AlviRel.Helpers
{
	public static class ReadOnlyListExtensions
	{
		public static int IndexOf<T>(this IReadOnlyList<T> list, T item)
		{
			var comparer = EqualityComparer<T>.Default;
			for (var i = 0; i < list.Count; i++)
			{
				if (comparer.Equals(list[i], item))
					return i;
			}
			return -1;
		}
	}
}
