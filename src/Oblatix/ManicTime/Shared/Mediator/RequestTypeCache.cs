using System.Reflection;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// A request the UI sends by its type name; its handler returns TResult.
/// </summary>
public interface IRequest<TResult>;

public interface IRequestHandler<in TRequest, TResult> where TRequest : IRequest<TResult>
{
    Task<TResult> HandleAsync(TRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// The request types and their handlers found in the given assemblies; a request is named by its
/// type name, in any case.
/// </summary>
public class RequestTypeCache
{
    private readonly Dictionary<string, Type> _requestTypes;

    public RequestTypeCache(IEnumerable<Assembly> assemblies)
    {
        var types = assemblies.Distinct().SelectMany(a => a.GetTypes()).Where(t => t is { IsAbstract: false, IsGenericTypeDefinition: false }).ToArray();
        _requestTypes = types.Where(t => GetResultType(t) != null).ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        HandlerTypes = types
            .SelectMany(t => t.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequestHandler<,>)).Select(i => (i, t)))
            .ToArray();
    }

    /// <summary>
    /// Each handler's IRequestHandler interface with its type.
    /// </summary>
    public IReadOnlyList<(Type Service, Type Implementation)> HandlerTypes { get; }

    public Type? GetType(string requestName) => _requestTypes.GetValueOrDefault(requestName);

    public static Type? GetResultType(Type requestType) =>
        requestType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>))?.GetGenericArguments()[0];
}
