using Autofac;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// Finds the handler of a request's type in the container (the lifetime scope it is resolved in).
/// </summary>
public class Mediator(ILifetimeScope lifetimeScope) : IMediator
{
    public async Task<object> SendAsync(object request, CancellationToken cancellationToken)
    {
        var responseType = request.GetType().EnumerateInterfaceTypes(typeof(IRequest<>)).Single().GetGenericArguments()[0];
        var handlerType = typeof(IRequestHandler<,>).MakeGenericType(request.GetType(), responseType);
        var task = (Task)handlerType.GetMethod("HandleAsync")
            .Invoke(lifetimeScope.Resolve(handlerType), new[] { request, cancellationToken });
        await task;
        return task.GetType().GetProperty("Result").GetValue(task);
    }
}
