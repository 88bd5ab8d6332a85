using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using Xunit;

// Mono's WindowsFormsSynchronizationContext posts every continuation through one control, made on
// the first thread that creates a control, and only that thread's message loop runs it. xunit runs
// tests on changing pool threads, so the forms of all tests live on this one thread instead, as
// Word keeps the add-in's forms on its UI thread.
static class Ui
{
    // A shown main window calls the service at once; without the stand-in it gets a closed port
    // of this machine.
    internal const string NoService = "http://127.0.0.1:9/";

    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

    static Ui()
    {
        if (Environment.GetEnvironmentVariable(FenlenixApiClient.ServiceUrlVariable) == null)
        {
            Environment.SetEnvironmentVariable(FenlenixApiClient.ServiceUrlVariable, NoService);
        }
        Thread thread = new Thread(() =>
        {
            foreach (Action action in work.GetConsumingEnumerable())
            {
                action();
            }
        });
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    // Runs a test's body on the forms thread and fails it when it has not ended within a minute.
    internal static void Run(Action body)
    {
        TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        work.Add(() =>
        {
            try
            {
                body();
                done.SetResult(true);
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        });
        Assert.True(((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(1)), "The test did not end within a minute.");
        done.Task.GetAwaiter().GetResult();
    }

    // Pumps the forms thread's messages until the condition holds; fails after ten seconds.
    internal static void Pump(Func<bool> finished)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!finished())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "The work did not end within ten seconds.");
            Application.DoEvents();
            Thread.Sleep(1);
        }
    }
}
