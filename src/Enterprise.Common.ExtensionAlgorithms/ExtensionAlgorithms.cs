using System;
using System.Collections.Generic;

namespace Enterprise.Common.ExtensionAlgorithms
{
	public static class StringComparisonExtensions
	{
		public static bool EqualsIgnoreCase(this string value, string other)
		{
			return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
		}
	}

	public static class ComparersExtentions
	{
		/// <summary>
		/// All items share one hash code, so any equality works, at the cost of a linear search
		/// in a hashed collection.
		/// </summary>
		public static IEqualityComparer<T> ToDictionaryHostileEqualityComparer<T>(Func<T, T, bool> equals)
		{
			return new DelegateEqualityComparer<T>(equals);
		}

		private sealed class DelegateEqualityComparer<T> : IEqualityComparer<T>
		{
			private readonly Func<T, T, bool> _equals;

			public DelegateEqualityComparer(Func<T, T, bool> equals)
			{
				_equals = equals;
			}

			public bool Equals(T x, T y)
			{
				return _equals(x, y);
			}

			public int GetHashCode(T obj)
			{
				return 0;
			}
		}
	}
}
