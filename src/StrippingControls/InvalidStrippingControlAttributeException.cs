/*
 * Exception carrying only a message, raised for an invalid stripping control attribute.
 */
using System;

namespace AlreTro.StrippingControls
{
    public class InvalidStrippingControlAttributeException : Exception
    {
        public InvalidStrippingControlAttributeException(string message) : base(message)
        {
        }
    }
}
