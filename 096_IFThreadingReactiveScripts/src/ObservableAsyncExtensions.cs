using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IF.Threading.Reactive.Scripts
{
    public static class ObservableAsyncExtensions
    {
        /// <summary>
        /// Runs <paramref name="onNext"/> for each item, one at a time in arrival order. Disposing the
        /// subscription cancels the running call; a failing call is reported and the next item still runs.
        /// </summary>
        public static IDisposable SubscribeAsync<T>(this IObservable<T> source, Func<T, CancellationToken, Task> onNext)
        {
            return source
                .Select(item => Observable.FromAsync(ct => onNext(item, ct))
                    .Catch<Unit, Exception>(ex =>
                    {
                        if (!(ex is OperationCanceledException)) Console.Error.WriteLine("SubscribeAsync handler failed: " + ex);
                        return Observable.Empty<Unit>();
                    }))
                .Concat()
                .Subscribe(_ => { }, ex => Console.Error.WriteLine("SubscribeAsync source failed: " + ex));
        }
    }
}
