using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Enterprise.Automation.LogsFiltering
{
    /// <summary>
    /// Bodies that differ only in runs of digits, or in matches of the extra patterns, normalize
    /// to one text.
    /// </summary>
    public sealed class LogEntryNormalizer
    {
        private const string Placeholder = "#";
        private readonly Regex[] _patterns;

        public LogEntryNormalizer(IEnumerable<string> extraPatterns)
        {
            // Extra patterns go first, as digits inside their matches would otherwise be replaced
            // before they can match.
            _patterns = (extraPatterns ?? Enumerable.Empty<string>()).Concat(new[] {@"\d+"})
                                                                     .Select(pattern => new Regex(pattern))
                                                                     .ToArray();
        }

        public string GetNormalizedBody(string body)
        {
            return _patterns.Aggregate(body, (text, pattern) => pattern.Replace(text, Placeholder));
        }
    }
}
