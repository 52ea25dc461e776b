/*
 * Two severities that LoggerHelper writes out by their names.
 */
namespace Atlas.Infrastructure.Common
{
    public enum EventSeverity
    {
        Information,
        Error
    }
}
