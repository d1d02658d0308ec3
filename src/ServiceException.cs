namespace veldevel;

/// <summary>
/// A request the program cannot use: Status is the HTTP status, or 0 where no answer of the service
/// is to blame. The message is meant for the user as it is.
/// </summary>
internal sealed class ServiceException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}
