/*
 * Serves UI requests by reflection: the route's name picks a request type from the cache, the body
 * is deserialized to that type, and the matching handler is resolved from the request's services
 * and awaited. Its result is then written back either as one JSON object or as a stream.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Runs a UI request named by its type: the body is the request as JSON. The handler's result is
/// written as JSON, or as NDJSON when it is an IAsyncEnumerable.
/// </summary>
[Route("ui-api/requests/{requestName}")]
public class UiRequestsController(RequestTypeCache requestTypeCache) : Controller
{
    private static readonly MethodInfo WriteToNdJsonStreamMethod =
        typeof(AsyncEnumerableUiRequestExtensions).GetMethod(nameof(AsyncEnumerableUiRequestExtensions.WriteToNdJsonStreamAsync))!;

    [HttpPost]
    public async Task<IActionResult> Post(string requestName, CancellationToken cancellationToken)
    {
        var requestType = requestTypeCache.GetType(requestName);
        if (requestType == null)
        {
            return NotFound();
        }

        object request;
        try
        {
            request = await JsonSerializer.DeserializeAsync(Request.Body, requestType, UiRequestJsonOptions.Default, cancellationToken);
        }
        catch (JsonException ex)
        {
            return BadRequest(ex.Message);
        }

        // The handler interface is closed over the request type and the result type the cache
        // gives for it, so a handler must be registered for exactly that pair.
        var handlerType = typeof(IRequestHandler<,>).MakeGenericType(requestType, RequestTypeCache.GetResultType(requestType)!);
        var handler = HttpContext.RequestServices.GetRequiredService(handlerType);
        // HandleAsync is called through reflection, and Result is read from the task after
        // awaiting, because the task's result type is only known at run time.
        var task = (Task)handlerType.GetMethod("HandleAsync")!.Invoke(handler, [request, cancellationToken])!;
        await task;
        var result = task.GetType().GetProperty("Result")!.GetValue(task);

        // A null result has no type, so it is written as plain JSON and not streamed.
        var asyncEnumerableType = result?.GetType().GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IAsyncEnumerable<>));
        if (asyncEnumerableType == null)
        {
            return new ObjectResult(result) { Formatters = { UiRequestJsonOutputFormatter.Default } };
        }

        // The content type is set before any body is written, because headers can no longer change
        // once writing starts.
        Response.ContentType = "application/x-ndjson";
        await (Task)WriteToNdJsonStreamMethod.MakeGenericMethod(asyncEnumerableType.GetGenericArguments()[0])
            .Invoke(null, [result, Response.Body, cancellationToken])!;
        return new EmptyResult();
    }
}
