using System;

namespace LorroMex.Helper {
    /// <summary>
    /// Gibt ein Objekt frei, wenn es nicht null ist
    /// </summary>
    public static class FmDisposer {
        public static void Dispose(IDisposable disposable) {
            if (disposable != null) {
                disposable.Dispose();
            }
        }
    }
}
