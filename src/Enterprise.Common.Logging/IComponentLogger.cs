using System;

namespace Enterprise.Common.Logging
{
	/// <summary>
	/// Ordered from the most to the least severe: a filter passes an entry whose severity is at
	/// or below the chosen one.
	/// </summary>
	public enum EventSeverity
	{
		Error,
		Warning,
		Info,
		Comment
	}

	public interface IComponentLogger
	{
		void Write(EventSeverity severity, string eventMessage);
	}

	public static class ComponentLoggerExtensions
	{
		public static void WriteException(this IComponentLogger logger, Exception exception)
		{
			logger.Write(EventSeverity.Error, exception.ToString());
		}
	}
}
