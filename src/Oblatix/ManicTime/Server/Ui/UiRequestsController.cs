/*
 * Handles POST ui-api/requests/{requestName}. It maps the name to a request type through the type
 * cache, rejects types without the UI request attribute, checks the caller's token against the
 * operations the attribute's access level needs, deserializes the body into that type and sends it
 * through the mediator. The result decides the response: Unit gives an empty 200, a result
 * implementing exactly one async-sequence interface is streamed as newline-delimited JSON, an
 * action result is returned as is, and anything else is written with the shared UI formatter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Ui
{
    [Route("ui-api/requests")]
    [ApiController]
    public class UiRequestsController : ControllerBase
    {
        private readonly RequestTypeCache _requestTypeCache;
        private readonly IMediator _mediator;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public UiRequestsController(RequestTypeCache requestTypeCache, IMediator mediator,
            IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _requestTypeCache = requestTypeCache;
            _mediator = mediator;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [HttpPost("{requestName}")]
        public async Task<ActionResult> Post(string requestName, CancellationToken cancellationToken)
        {
            var requestType = _requestTypeCache.GetType(requestName);
            var uiRequestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);

            // Unknown names and types without the attribute both give 404, so types not marked for
            // UI use cannot be reached by name.
            if (requestType == null || uiRequestAttribute == null)
            {
                return NotFound($"Request '{requestName}' not found");
            }

            if (uiRequestAttribute.Access != UiRequestAccess.None)
            {
                // A token that was never set gives 401; a set token lacking any required operation
                // gives 403.
                if (_authorizationTokenAccessor.Token == AuthorizationToken.NotSet)
                {
                    return new UnauthorizedResult();
                }

                foreach (var operation in GetRequiredOperations(uiRequestAttribute.Access))
                {
                    if (!_authorizationTokenAccessor.Token.IsAuthorized(operation))
                    {
                        return new ForbidResult();
                    }
                }
            }
            
#pragma warning disable IL2026 // Use of JsonSerializer.Deserialize is ok here
            var request = await JsonSerializer.DeserializeAsync(Request.Body, requestType, UiRequestJsonOptions.Default, cancellationToken);
#pragma warning restore IL2026
            if (request == null)
            {
                throw new ArgumentValidationException($"Request '{requestName}' cannot be null.");
            }

            // The task the mediator returns is cast to Task<object>, so a task of any other type
            // makes the cast throw.
            var result = await (Task<object>)_mediator.SendAsync(request, cancellationToken);

            if (result is Unit)
            {
                return Ok();
            }

            var streamableTypes = result.GetType().EnumerateInterfaceTypes(typeof(IAsyncEnumerable<>)).ToArray();
            // Exactly one IAsyncEnumerable<> interface is needed so the element type is
            // unambiguous; a type implementing it for two element types falls through to the
            // object result.
            if (streamableTypes.Length == 1)
            {
                Response.ContentType = "application/x-ndjson";
            
                var writeToNdJsonStreamAsyncMethod = typeof(AsyncEnumerableUiRequestExtensions)
                    .GetMethod("WriteToNdJsonStreamAsync")
                    ?? throw new InvalidOperationException("WriteToNdJsonStreamAsync method not found");
            
                // The generic method is closed over the element type at run time, e.g. a result
                // implementing IAsyncEnumerable<Foo> calls WriteToNdJsonStreamAsync<Foo>; Empty is
                // returned because the body has already been written.
                await (Task)writeToNdJsonStreamAsyncMethod
                    .MakeGenericMethod(streamableTypes.First().GetGenericArguments().Single())
                    .Invoke(null, new[] { result, Response.Body, cancellationToken });

                return Empty;
            }

            if (result is ActionResult actionResult)
            {
                return actionResult;
            }
            
            var objectResult = new ObjectResult(result);
            objectResult.Formatters.Add(UiRequestJsonOutputFormatter.Default);
            return objectResult;
        }

        /// <summary>
        /// None needs no operations, Reports needs UiAccess and UiReportsAccess, and every other
        /// level needs UiAccess alone.
        /// </summary>
        private static IEnumerable<Operation> GetRequiredOperations(UiRequestAccess requestAccess)
        {
            if (requestAccess == UiRequestAccess.None)
            {
                yield break;
            }

            yield return Operation.UiAccess;
            
            if (requestAccess == UiRequestAccess.Reports)
            {
                yield return Operation.UiReportsAccess;
            }
        }
    }
}
