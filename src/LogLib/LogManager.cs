// Replacement for the maker's LogLib, which is not available here: only what this module uses, written from its callers.
using System.Diagnostics;

namespace LogLib
{
    public enum SUB_LOG_TYPE
    {
        SESSION_UUID
    }

    /// <summary>
    /// Writes the module's log lines to Trace; the host picks the listeners.
    /// </summary>
    public static class LogManager
    {
        #region public methods
        public static void OutputDebugString(string strMessage)
        {
            Trace.WriteLine(strMessage);
        }

        public static void OutputDebugString(int nLevel, object sender, string strMessage)
        {
            Trace.WriteLine(string.Format("[{0}] {1}", nLevel, strMessage));
        }

        public static void OutputDebugString(int nLevel, object sender, string strMessage, SUB_LOG_TYPE nSubLogType)
        {
            Trace.WriteLine(string.Format("[{0}][{1}] {2}", nLevel, nSubLogType, strMessage));
        }
        #endregion
    }
}
