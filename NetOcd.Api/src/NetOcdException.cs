/*
 * Base exception for the API, where the inner exception is optional and defaults to null.
 */
namespace NetOcd.Api
{
    public class NetOcdException : Exception
    {
        public NetOcdException(string message, Exception? innerException = null) : base(message, innerException)
        {
        }
    }
}
