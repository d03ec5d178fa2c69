namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The operations granted to the signed-in user; NotSet when nobody is signed in.
/// </summary>
public class AuthorizationToken(int userId, IEnumerable<Operation> operations)
{
    public static readonly AuthorizationToken NotSet = new(0, Array.Empty<Operation>());

    private readonly HashSet<Operation> _operations = operations.ToHashSet();

    public int UserId { get; } = userId;

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            throw new NotAuthorizedException($"Operation {operation} is not allowed.");
        }
    }
}

/// <summary>
/// Answers 403.
/// </summary>
public class NotAuthorizedException(string message) : Exception(message);
