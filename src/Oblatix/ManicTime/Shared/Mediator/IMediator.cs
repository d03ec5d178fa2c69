namespace Oblatix.ManicTime.Shared.Mediator;

public interface IMediator
{
    /// <summary>
    /// Hands the request to the handler of its type and answers the handler's result.
    /// </summary>
    Task<object> SendAsync(object request, CancellationToken cancellationToken);
}

/// <summary>
/// A request whose handler answers a TResponse.
/// </summary>
public interface IRequest<TResponse>
{
}

public interface IRequestHandler<in TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    Task<TResponse> HandleAsync(TRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// The response of a request that answers no value.
/// </summary>
public readonly struct Unit;
