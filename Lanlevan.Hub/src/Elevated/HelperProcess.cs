/*
 * The admin games helper: this program started with --helper through the scheduled task, so it
 * runs elevated and what it sends with SendInput reaches programs running as administrator, which
 * input from a process with fewer rights does not. It opens a named pipe only this user can open,
 * takes one connection, from the Hub, and carries out what arrives on it:
 * a key or button down or up, a pointer move, or "remove", which deletes the task and ends the
 * helper. Each message is nine bytes: the kind, then two little-endian 32-bit numbers. When the
 * Hub goes (the pipe closes), or none comes within half a minute, the helper ends too.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Threading;
using Lanlevan.Core.Effects.Runtime;

namespace Lanlevan.Hub.Elevated;

/// <summary>The elevated process that sends keys for the Hub.</summary>
public static class HelperProcess
{
    /// <summary>The kinds of message on the pipe.</summary>
    internal const byte Key = 1, Move = 2, Remove = 3;

    /// <summary>The length of every message.</summary>
    internal const int MessageLength = 9;

    /// <summary>How long the helper waits for the Hub to connect.</summary>
    private static readonly TimeSpan ConnectWait = TimeSpan.FromSeconds(30);

    /// <summary>The pipe's name, one per Windows user.</summary>
    internal static string PipeName
    {
        get
        {
            using var user = WindowsIdentity.GetCurrent();
            return "Lanlevan-helper-" + user.User!.Value;
        }
    }

    /// <summary>Serves the Hub on a thread of its own; <paramref name="shutdown"/> is called on the dispatcher with the exit code.</summary>
    public static void Run(Dispatcher dispatcher, Action<int> shutdown)
    {
        new Thread(() =>
        {
            var code = Serve();
            dispatcher.BeginInvoke(() => shutdown(code));
        }) { IsBackground = true, Name = "Lanlevan admin games helper" }.Start();
    }

    private static int Serve()
    {
        using var user = WindowsIdentity.GetCurrent();
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(user.User!, PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize,
            AccessControlType.Allow));
        NamedPipeServerStream pipe;
        try
        {
            pipe = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 0, security);
        }
        catch (IOException)
        {
            // Another helper already serves this user.
            return 1;
        }
        using (pipe)
        {
            try
            {
                using (var wait = new CancellationTokenSource(ConnectWait))
                    pipe.WaitForConnectionAsync(wait.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                return 1;
            }
            var message = new byte[MessageLength];
            while (true)
            {
                try
                {
                    pipe.ReadExactly(message);
                }
                catch (EndOfStreamException)
                {
                    return 0;
                }
                catch (IOException)
                {
                    return 0;
                }
                var a = BitConverter.ToInt32(message, 1);
                var b = BitConverter.ToInt32(message, 5);
                switch (message[0])
                {
                    case Key: SendKeys.Key(a, b != 0); break;
                    case Move: SendKeys.Move(a, b); break;
                    case Remove: return HelperTask.RunArgument("--helper-remove");
                }
            }
        }
    }
}
