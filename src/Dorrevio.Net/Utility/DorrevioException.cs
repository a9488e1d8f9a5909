/*
 * Writes an exception to the log4net log at Error level, tagged with a context, an error code and
 * a severity.
 */
using System;
using log4net;

namespace Dorrevio.Net.Utility
{
    public enum ERROR_CODE
    {
        CLOUD_REPORTING
    }

    public enum ERROR_SEVERITY
    {
        CRITICAL
    }

    public static class DorrevioException
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DorrevioException));

        public static void LogException(string _context, ERROR_CODE _code, ERROR_SEVERITY _severity, Exception _e)
        {
            // For example, context "Main" gives "Main | CLOUD_REPORTING | CRITICAL", with the
            // exception attached.
            log.Error($"{_context} | {_code} | {_severity}", _e);
        }
    }
}
