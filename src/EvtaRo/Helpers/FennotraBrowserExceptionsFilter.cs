/*
 * Turns exceptions thrown by MVC actions into object results that carry the message and the
 * exception type. An InvalidOperationException, or any subclass of it, is treated as a business
 * error: its message is logged and returned with status 400, and no source is included. Any other
 * exception gets status 500 with message, source and type.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using System;

namespace EvtaRo.Helpers
{
    public class FennotraBrowserExceptionsFilter : ExceptionFilterAttribute
    {
        private readonly ILogger<FennotraBrowserExceptionsFilter> _logger;

        public FennotraBrowserExceptionsFilter(ILogger<FennotraBrowserExceptionsFilter> logger)
        {
            _logger = logger;
        }

        public override void OnException(ExceptionContext context)
        {
            // Unexpected exception
            var response = new ObjectResult(new
            {
                message = context.Exception.Message,
                source = context.Exception.Source,
                type = context.Exception.GetType().FullName
            })
            {
                // The 500 response is built first and is replaced only when the exception matches
                // InvalidOperationException below.
                StatusCode = StatusCodes.Status500InternalServerError
            };

            // Business exception
            if (context.Exception is InvalidOperationException invalidOperationException)
            {
                _logger.LogError(invalidOperationException.Message);

                response = new ObjectResult(new
                {
                    message = invalidOperationException.Message,
                    type = context.Exception.GetType().FullName
                })
                {
                    StatusCode = StatusCodes.Status400BadRequest
                };
            }
            else if (!string.IsNullOrEmpty(context.Exception.Message))
            {
                // log error
                _logger.LogError(context.Exception.Message);
                // An exception with an empty message is not logged at all, stack trace included,
                // but still gets the 500 response.
                if (!string.IsNullOrEmpty(context.Exception.StackTrace))
                {
                    _logger.LogError(context.Exception.StackTrace);
                }
            }

            context.Result = response;
        }
    }
}
