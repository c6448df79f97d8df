/*
 * Severity levels a breadcrumb can carry: info, warning and error.
 */
namespace TorneTor.Sentry
{
    public enum SentryBreadcrumbLevel
    {
        INFO,
        WARNING,
        ERROR
    }
}
