/*
 * Two wrappers carry an ApiExceptionModel: one as event data for error handlers, one as a
 * throwable exception.
 */
using System;
using TalraVan.Models;

namespace ZenleMex.Api.Exceptions
{
    public class ApiErrorEventArgs
    {
        public ApiErrorEventArgs(ApiExceptionModel exceptionModel)
        {
            ExceptionModel = exceptionModel;
        }

        public ApiExceptionModel ExceptionModel { get; private set; }
    }

    /// <summary>
    /// The base Exception gets no message; the details live only in the model.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(ApiExceptionModel model)
        {
            ApiExceptionModel = model;
        }

        public ApiExceptionModel ApiExceptionModel { get; private set; }
    }
}
