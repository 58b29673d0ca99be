/*
 * Logger that drops every entry; Write does nothing.
 */
using Enterprise.Common.Logging;

namespace Enterprise.Common
{
	public class EmptyComponentLogger : IComponentLogger
	{
		public void Write(EventSeverity severity, string eventMessage)
		{
		}
	}
}
