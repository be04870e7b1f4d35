/*
 * Exception type holding only a message; Message field accessors throw it.
 */
using System;

namespace CyveLia.Datafeed.MD
{
    public class MessageException : Exception
    {
        public MessageException(string message) : base(message)
        {
        }
    }
}
