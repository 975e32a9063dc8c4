using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Fennotra.Tests
{
    /// <summary>
    /// Runs every window of the tests on one thread: Mono's Windows Forms posts all awaited
    /// continuations to the thread that first created a control.
    /// </summary>
    internal static class UiThread
    {
        private static readonly BlockingCollection<Action> Work = [];

        static UiThread()
        {
            new Thread(() =>
            {
                foreach (var action in Work.GetConsumingEnumerable()) action();
            }) { IsBackground = true }.Start();
        }

        public static T Run<T>(Func<T> function)
        {
            var result = default(T);
            ExceptionDispatchInfo failure = null;
            using var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                try
                {
                    result = function();
                }
                catch (Exception exception)
                {
                    failure = ExceptionDispatchInfo.Capture(exception);
                }
                done.Set();
            });
            done.Wait();
            failure?.Throw();
            return result;
        }
    }
}
