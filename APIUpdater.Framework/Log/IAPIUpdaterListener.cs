/*
 * The listener an updater reports to, its levels, and the messages the steps share.
 */
namespace APIUpdater.Framework.Log
{
    /// <summary>
    /// Defines the severity levels, the listener interface that updater steps report to, and a
    /// shared warning for a method retargeting rule that finds something other than a method
    /// invocation.
    /// </summary>
    public enum LogLevel
    {
        Verbose,
        Debug,
        Information,
        Warning,
        Error
    }

    public interface IAPIUpdaterListener
    {
        void Log(LogLevel level, string format, params object[] args);
    }

    public static class LoggingService
    {
        /// <summary>
        /// The listener is called directly, so it must not be null; the expression is reported and
        /// left unchanged.
        /// </summary>
        public static void LogInvalidExpressionInMethodRetargeting(IAPIUpdaterListener listener, string expression, string location, string retargeting)
        {
            listener.Log(LogLevel.Warning, "Expression '{0}' at {1} is not a method invocation and cannot be retargeted by '{2}'; it is left as it is.", expression, location, retargeting);
        }
    }
}
