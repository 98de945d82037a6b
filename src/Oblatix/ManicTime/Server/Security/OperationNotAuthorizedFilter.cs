using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Answers 403 when an action asserts an operation that the user may not do.
/// </summary>
public class OperationNotAuthorizedFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        if (context.Exception is OperationNotAuthorizedException)
        {
            context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            context.ExceptionHandled = true;
        }
    }
}
