/*
 * Writes each component log event to standard output as its severity, a space, then the message.
 */
using System;
using Enterprise.Common.Logging;

namespace Enterprise.Logging
{
	public sealed class ConsoleComponentLogger : IComponentLogger
	{
		public void Write(EventSeverity severity, string eventMessage)
		{
			Console.WriteLine("{0} {1}", severity, eventMessage);
		}
	}
}
