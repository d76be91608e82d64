using System;

namespace LorroMex.Web
{
    /// <summary>
    /// Thrown when a transfer was canceled.
    /// </summary>
    public class FmHttpCanceledException : Exception
    {
        public FmHttpCanceledException(string message)
            : base(message)
        {
        }
    }
}
