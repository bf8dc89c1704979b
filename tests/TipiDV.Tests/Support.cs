/*
 * Turns off xUnit's parallel runs so tests never share the settings file or the UI thread at once.
 * It also gives all control work one STA thread running a WinForms message loop, and Run posts
 * each test body there and blocks until it ends.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TipiDV.Tests;

/// <summary>One WinForms thread for every test that touches a control; tests post their work to it.</summary>
internal static class UiThread
{
    /// <summary>
    /// Lazy starts the thread on the first Run only, and every later call reuses that context.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> Context = new(StartThread);

    private static SynchronizationContext StartThread()
    {
        SynchronizationContext? context = null;
        // The event keeps StartThread from returning before the new thread has set the context.
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    }

    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        // Posting an async lambda lets awaited UI work resume on the same thread, and an exception
        // ends up in the task.
        Context.Value.Post(async _ =>
        {
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        }, null);
        if (!((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(90)))
        {
            throw new TimeoutException("The UI work did not finish.");
        }

        // GetResult rethrows the body's own exception rather than an AggregateException.
        done.Task.GetAwaiter().GetResult();
    }

    public static void Run(Action body) => Run(() =>
    {
        body();
        return Task.CompletedTask;
    });
}
