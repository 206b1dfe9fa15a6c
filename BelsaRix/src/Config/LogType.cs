/*
 * Log severity levels: INFO is 0, followed by DEBUG 1, WARN 2 and ERROR 3.
 */
namespace BelsaRix.Config
{
    public enum LogType
    {
        INFO = 0,
        DEBUG,
        WARN,
        ERROR
    }
}
