// Stand-in of the phone's Microsoft.Phone.Reactive (its early Rx), handing on to System.Reactive;
// ObserveOnDispatcher posts to the UI dispatcher.
using System;
using System.Windows;
using Rx = System.Reactive.Linq.Observable;

namespace Microsoft.Phone.Reactive
{
    public interface IEvent<TEventArgs>
    {
        object Sender { get; }
        TEventArgs EventArgs { get; }
    }

    /// <summary>
    /// The phone's Microsoft.Phone.Reactive Observable has many more operators than the three this
    /// stub passes on to System.Reactive.
    /// </summary>
    public static class Observable
    {
        private sealed class Event<TEventArgs> : IEvent<TEventArgs>
        {
            public object Sender { get; set; }
            public TEventArgs EventArgs { get; set; }
        }

        public static IObservable<IEvent<TEventArgs>> FromEvent<TEventArgs>(object target, string eventName)
        {
            return Rx.Select(Rx.FromEventPattern<TEventArgs>(target, eventName),
                             e => (IEvent<TEventArgs>)new Event<TEventArgs> { Sender = e.Sender, EventArgs = e.EventArgs });
        }

        public static IObservable<TResult> Zip<TLeft, TRight, TResult>(this IObservable<TLeft> left, IObservable<TRight> right, Func<TLeft, TRight, TResult> selector)
        {
            return Rx.Zip(left, right, selector);
        }

        public static IObservable<TSource> ObserveOnDispatcher<TSource>(this IObservable<TSource> source)
        {
            return Rx.Create<TSource>(o => source.Subscribe(
                x => Deployment.Current.Dispatcher.BeginInvoke(() => o.OnNext(x)),
                e => Deployment.Current.Dispatcher.BeginInvoke(() => o.OnError(e)),
                () => Deployment.Current.Dispatcher.BeginInvoke(() => o.OnCompleted())));
        }
    }
}
