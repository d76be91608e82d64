/*
 * Writes the message and the exception's full text, separated by a newline, as one log line
 * through FmLogging.
 */
using System;

namespace LorroMex.Helper {
    /// <summary>
    /// Protokolliert Exceptions über FmLogging
    /// </summary>
    public static class FmExceptionHandling {
        public static void LogException(Exception exception, string message) {
            FmLogging.Write(String.Format("{0}\n{1}", message, exception));
        }
    }
}
