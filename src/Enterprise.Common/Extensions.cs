/*
 * Small helpers: string and enumerable extensions, an exception naming a bad enum value, and a
 * wrapper that runs a function and turns ordinary exceptions into a handler's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Enterprise.Common
{
	public static class StringExtensions
	{
		public static bool IsNullOrWhiteSpace(this string value)
		{
			return string.IsNullOrWhiteSpace(value);
		}
	}

	public static class EnumerableExtensions
	{
		public static bool Contains(this IEnumerable<string> values, string value, StringComparison comparison)
		{
			// Stops at the first match; two null strings count as equal.
			return values.Any(item => string.Equals(item, value, comparison));
		}
	}

	public class InvalidEnumValueException : Exception
	{
		public InvalidEnumValueException(Enum value)
			: base(string.Format("Invalid {0} value: {1}.", value.GetType().Name, value))
		{
		}
	}

	public static class ExceptionHandling
	{
		/// <summary>
		/// Returns the handler's value for an ordinary exception; a critical one is rethrown.
		/// </summary>
		public static T CriticalExceptionSafeHandle<T>(Func<T> action, Func<Exception, T> handler)
		{
			try
			{
				return action();
			}
			catch (Exception exception) when (!IsCritical(exception))
			{
				return handler(exception);
			}
		}

		private static bool IsCritical(Exception exception)
		{
			return exception is OutOfMemoryException || exception is StackOverflowException
				|| exception is AccessViolationException || exception is System.Threading.ThreadAbortException;
		}
	}
}
