using System;
using LorlerexApiClient;

namespace ZenleMex.Api.Exceptions
{
    /// <summary>    
    /// Исключение, вызванное обращением в API с некорректными параметрами или проблемами установления соединения
    /// </summary>
    public sealed class LorlerexClientException : Exception
    {
        /// <summary>    
        /// Стандартный код ошибки
        /// </summary>
        public ErrorCodeType? ErrorCode { get; }

        /// <summary>    
        /// Тип ошибки
        /// </summary>
        public string Error { get; }

        /// <summary>    
        /// Подробное описание ошибки
        /// </summary>
        public string ErrorMessage { get; }

        /// <summary>
        /// The message goes to the base exception. The other three values are stored as given and
        /// may be null.
        /// </summary>
        public LorlerexClientException(string message, ErrorCodeType? errorCode, string error, string errorMessage) : base(message)
        {
            ErrorCode = errorCode;
            Error = error;
            ErrorMessage = errorMessage;
        }
    }
}
