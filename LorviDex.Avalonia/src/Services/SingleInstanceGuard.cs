using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace LorviDex.Avalonia.Services;

/// <summary>
/// Ensures only one instance of LorviDex runs at a time.
/// Uses a named mutex for detection and a named pipe for signaling the existing instance.
/// </summary>
public class SingleInstanceGuard : IDisposable
{
    private const string PipeName = "LorviDex-SingleInstance";
    // Global: on Unix a plain name is seen only within one login session (terminal).
    private const string MutexName = "Global\\LorviDex-Instance-Mutex";

    private Mutex? _mutex;
    private CancellationTokenSource? _cts;
    private Task? _pipeServerTask;
    private bool _disposed;

    /// <summary>
    /// Fired when another instance tries to start. The existing instance should show itself.
    /// </summary>
    public event EventHandler? AnotherInstanceStarted;

    /// <summary>
    /// Tries to acquire the single-instance lock.
    /// Returns true if this is the first instance. Returns false if another instance is running
    /// (and a signal has been sent to show it).
    /// </summary>
    public bool TryAcquire()
    {
        try
        {
            // Ownership is taken only when the mutex is created new. If createdNew is false,
            // another process holds it, so this handle is disposed without being released.
            _mutex = new Mutex(true, MutexName, out bool createdNew);
            if (createdNew)
            {
                StartPipeServer();
                return true;
            }

            // Another instance is running — signal it to activate
            NotifyExistingInstance();
            _mutex.Dispose();
            _mutex = null;
            return false;
        }
        catch
        {
            // If mutex creation fails, allow the app to run (fail open)
            return true;
        }
    }

    private void StartPipeServer()
    {
        _cts = new CancellationTokenSource();
        _pipeServerTask = Task.Run(async () =>
        {
            while (!_cts.Token.IsCancellationRequested)
            {
                try
                {
                    // Only one server instance exists at a time. The loop creates a fresh one
                    // after each connection, so each repeated launch is signalled.
                    using var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync(_cts.Token);

                    // A new instance connected — signal the UI to show itself
                    AnotherInstanceStarted?.Invoke(this, EventArgs.Empty);

                    server.Disconnect();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Pipe error — wait briefly and retry
                    await Task.Delay(100, _cts.Token);
                }
            }
        }, _cts.Token);
    }

    private static void NotifyExistingInstance()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.None);
            // The connection alone is the signal, and no data is written. The call waits up to
            // 1000 ms for the server.
            client.Connect(timeout: 1000);
        }
        catch
        {
            // Best effort — if pipe isn't available, the existing instance won't be notified
        }
    }

    /// <summary>
    /// Releases the mutex and stops the pipe server.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Cancelling first ends WaitForConnectionAsync, so the pipe loop can exit within the 1000
        // ms wait below.
        _cts?.Cancel();
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();

        try { _pipeServerTask?.Wait(1000); } catch { }
        _cts?.Dispose();
    }
}
