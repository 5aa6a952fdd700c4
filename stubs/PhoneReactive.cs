// Stand-in for the Windows Phone SDK's Microsoft.Phone.Reactive, handing on to System.Reactive.
using System;
using System.Reactive;
using Rx = System.Reactive.Linq.Observable;

namespace Microsoft.Phone.Reactive
{
    public static class Observable
    {
        public static IObservable<EventPattern<TEventArgs>> FromEvent<TEventArgs>(Action<EventHandler<TEventArgs>> addHandler, Action<EventHandler<TEventArgs>> removeHandler)
        {
            return Rx.FromEventPattern(addHandler, removeHandler);
        }

        public static Func<IObservable<TResult>> FromAsyncPattern<TResult>(Func<AsyncCallback, object, IAsyncResult> begin, Func<IAsyncResult, TResult> end)
        {
            return Rx.FromAsyncPattern(begin, end);
        }

        public static IObservable<T> Where<T>(this IObservable<T> source, Func<T, bool> predicate)
        {
            return Rx.Where(source, predicate);
        }

        public static IObservable<TResult> Select<T, TResult>(this IObservable<T> source, Func<T, TResult> selector)
        {
            return Rx.Select(source, selector);
        }
    }
}
