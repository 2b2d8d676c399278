/*
 * Runs publish requests one at a time in the background and mirrors each one on the main window's
 * queue list. Enqueue adds the request and its display entry to a concurrent queue, then releases
 * a semaphore once for each item. A single drain loop, started by the constructor, waits on that
 * semaphore, dequeues, and runs the request through the runner. It moves the entry through Running
 * and then Done or Failed before removing it. Dispose cancels the shared token that both the wait
 * and the runner observe.
 */
using System.Collections.Concurrent;

namespace EltaVik.Publishing;

public sealed class PublishQueue : IDisposable
{
    private readonly PublishRunner _runner;
    private readonly MainWindow _window;
    private readonly ConcurrentQueue<(PublishArgs Args, QueueEntry Entry)> _queue = new();
    /// <summary>
    /// Its count tracks how many queued items the drain loop has not yet taken.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();

    public PublishQueue(PublishRunner runner, MainWindow window)
    {
        _runner = runner;
        _window = window;
        // Started here so requests enqueued right after construction are picked up without any
        // extra start call.
        _ = Task.Run(DrainAsync);
    }

    public void Enqueue(PublishArgs args)
    {
        var entry = new QueueEntry
        {
            Label = args.CommandType switch
            {
                EnumPublishCommandType.Drawing => "publish-drawing",
                EnumPublishCommandType.Children => "publish-children",
                EnumPublishCommandType.Entity => "publish-entity",
                _ => "publish"
            },
            FileName = Path.GetFileName(args.FilePath ?? args.BomPath ?? ""),
            Profile = args.ProfileName,
            Status = "Queued"
        };
        _queue.Enqueue((args, entry));
        _window.AddQueueEntry(entry);
        // Released only after the item is in the queue, so the woken loop finds it.
        _signal.Release();
    }

    private async Task DrainAsync()
    {
        while (!_cts.Token.IsCancellationRequested)
        {
            await _signal.WaitAsync(_cts.Token).ConfigureAwait(false);
            // Covers a wake that finds nothing to dequeue; the loop just waits again.
            if (!_queue.TryDequeue(out var item)) continue;

            _window.UpdateQueueEntry(item.Entry, "Running");
            try
            {
                await _runner.RunAsync(item.Args, _cts.Token);
                _window.UpdateQueueEntry(item.Entry, "Done");
                // A finished entry stays visible for 3 s and a failed one for 5 s before the
                // finally block removes it. The loop is serial, so the next request also waits out
                // this pause.
                await Task.Delay(3000, _cts.Token);
            }
            catch (Exception ex)
            {
                _window.UpdateQueueEntry(item.Entry, "Failed");
                _window.AddLog($"[queue] ❌ {ex.Message}");
                await Task.Delay(5000, _cts.Token);
            }
            finally
            {
                _window.RemoveQueueEntry(item.Entry);
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
        _signal.Dispose();
    }
}
