using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server
{
	public static class EnumerableExtensions
	{
		/// <summary>
		/// Returns true if <paramref name="collection"/> is <b>null</b> or empty, otherwise returns false.
		/// </summary>
		/// <param name="collection">Collection to check.</param>
		/// <typeparam name="T">Item type.</typeparam>
		public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T> collection)
		{
			// Null is checked before Count; on false, NotNullWhen tells the compiler the list is
			// not null.
			return collection == null || collection.Count == 0;
		}
	}
}
