/*
 * Keeps one running process per session profile. The first launch takes a named mutex and becomes
 * primary. A later launch sends its command-line arguments over a named pipe to the primary and
 * reports false. The primary calls StartListening, which accepts pipe clients one at a time on a
 * background task and hands each JSON string array to a callback on the WPF dispatcher.
 */
using System.IO.Pipes;
using System.Text.Json;
using EltaVik.Config;

namespace EltaVik;

public static class SingleInstance
{
    private static Mutex? _mutex;

    // The mutex and pipe names are scoped by ConnectSessionProfile, so the
    // user and worker sessions each get their own single-instance gate and
    // their own IPC endpoint — launching one never forwards to the other.
    private static string MutexName => "EltaVik_SingleInstance." + ConnectSessionProfile.InstanceSuffix;
    private static string PipeName => "EltaVik_IPC." + ConnectSessionProfile.InstanceSuffix;

    public static bool TryBecomePrimary(string[] args, out Mutex mutex)
    {
        // Requests initial ownership. createdNew is false when another process already holds this
        // name, and keeping the mutex in a static field holds the gate open for the process's
        // lifetime.
        mutex = new Mutex(true, MutexName, out bool createdNew);
        _mutex = mutex;
        if (createdNew)
        {
            return true;
        }

        // Forward arguments to the primary instance
        TryForwardArgsToPrimary(args);
        return false;
    }

    public static bool TryForwardArgsToPrimary(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // A timeout or write failure is swallowed and returns false.
            client.Connect(2000); // Wait up to 2s for primary to respond
            var json = JsonSerializer.Serialize(args);
            using var writer = new StreamWriter(client);
            writer.WriteLine(json);
            writer.Flush();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void StartListening(Action<string[]> onArgsReceived)
    {
        System.Threading.Tasks.Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // A fresh single-instance server is created for each connection, and
                    // CurrentUserOnly limits clients to the same user's processes.
                    using var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync();
                    using var reader = new StreamReader(server);
                    var line = await reader.ReadLineAsync();
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        var args = JsonSerializer.Deserialize<string[]>(line);
                        if (args != null)
                        {
                            // Invoke runs the callback on the UI thread and blocks until it
                            // finishes.
                            System.Windows.Application.Current.Dispatcher.Invoke(() => onArgsReceived(args));
                        }
                    }
                }
                catch
                {
                    // Any failure, including malformed JSON, pauses half a second before listening
                    // again, because the loop never exits.
                    await System.Threading.Tasks.Task.Delay(500);
                }
            }
        });
    }
}
