/*
 * A log entry kept for error reports: its level, its text and the UTC creation time in ISO 8601
 * format with milliseconds.
 */
using System;

namespace TorneTor.Sentry
{
    public class SentryBreadcrumb
    {
        public SentryBreadcrumbLevel Level { get; set; }
        public string Title { get; set; }
        public string Timestamp { get; set; }

        public SentryBreadcrumb(SentryBreadcrumbLevel level, string title)
        {
            Level = level;
            Title = title;
            Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }
    }
}
