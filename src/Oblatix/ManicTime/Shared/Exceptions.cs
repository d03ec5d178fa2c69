namespace Oblatix.ManicTime.Shared;

/// <summary>
/// Answers 404.
/// </summary>
public class NotFoundException(string message) : Exception(message);

/// <summary>
/// Answers 400: the operation is not allowed on the data as it is.
/// </summary>
public class OperationValidationException(string message) : Exception(message);

/// <summary>
/// Answers 400: an argument of the request is not valid.
/// </summary>
public class ArgumentValidationException(string message) : Exception(message);
