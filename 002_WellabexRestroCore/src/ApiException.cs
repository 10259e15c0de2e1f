namespace Wellabex.Restro.Core;

/// <summary>A call to the server that did not give what was asked, with a message fit to show.</summary>
public sealed class ApiException : Exception
{
    public ApiException(int code, string message) : base(message) { Code = code; }

    public ApiException(int code, string message, string why, bool offline, Exception? inner = null) : base(message, inner)
    {
        Code = code;
        Why = why;
        Offline = offline;
    }

    /// <summary>The HTTP status; 0 when the server was never reached.</summary>
    public int Code { get; }
    /// <summary>The line is down: nothing reached the server.</summary>
    public bool Offline { get; }
    /// <summary>The server had a bad moment (5xx) or asked for a wait (429): nothing was decided.</summary>
    public bool Passing => Code >= 500 || Code == 429;
    /// <summary>The server's own code for the fault, such as "BAD_PASSWORD"; empty when it gave none.</summary>
    public string Why { get; } = "";
}
