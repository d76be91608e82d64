using System.Diagnostics;

namespace LorroMex.Helper {
    /// <summary>
    /// Schreibt Logzeilen nach System.Diagnostics.Trace; der Aufrufer wählt das Ziel über einen Listener
    /// </summary>
    public static class FmLogging {
        public static void Write(string message) {
            Trace.WriteLine(message);
        }
    }
}
