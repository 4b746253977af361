/*
 * Defines an exception type that carries only a message string.
 */
using System;

namespace Rendario.Applications.Perseus.Common.ViewModels
{
    public class ValidationException : Exception
    {
        /// <summary>
        /// The text is stored unchanged as Exception.Message, with no inner exception.
        /// </summary>
        public ValidationException(string userFriendlyMessage) : base(userFriendlyMessage)
        {
            
        }
    }
}
