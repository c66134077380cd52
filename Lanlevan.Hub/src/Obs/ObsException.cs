/*
 * The one error the OBS code throws: a message for the log or the status line, and why it failed,
 * so a caller can tell "OBS is not there" from "the password is wrong" from "OBS said no".
 */
namespace Lanlevan.Hub.Obs;

/// <summary>Talking to OBS's WebSocket server failed.</summary>
public sealed class ObsException(string message, ObsException.Reason why, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>What went wrong.</summary>
    public enum Reason
    {
        /// <summary>Nothing answered on the port, or the connection dropped.</summary>
        Unreachable,
        /// <summary>OBS refused the password (or asked for one and none is stored).</summary>
        Auth,
        /// <summary>OBS answered a request with a failure.</summary>
        Failed
    }

    /// <summary>Why the call failed.</summary>
    public Reason Why { get; } = why;
}
