/*
 * Configuration logger that drops every entry through the inherited empty Write.
 */
using Enterprise.Common;

namespace Enterprise.Configuration.Logging
{
    public sealed class EmptyConfigurationLogger : EmptyComponentLogger
    {
    }
}
