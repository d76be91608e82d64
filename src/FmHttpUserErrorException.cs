/*
 * Exception type that adds only a message-taking constructor to Exception.
 */
using System;

namespace LorroMex.Web
{
    public class FmHttpUserErrorException : Exception
    {
        public FmHttpUserErrorException(string message)
            : base(message)
        {
        }
    }
}
