/*
 * Defines the message kinds and the contract for components that publish untyped name/value
 * messages through an attached observable and observer and expose their background worker. It also
 * defines a format-style print delegate.
 */
using System;
namespace OBDEREN.Observables.Messaging
{

    public enum MsgType {Error, Failure, Warning, Info, Cmd, Ret, Verbose, Wrapped, Debug, Fine, Diagnostic, Low, OnlyDebug }

    public interface IMessagePublisher
    {
        void PublishMessage(object name, object value);

        bool IsObserved { get; }

        IObserver<ObsVal<object, object>> Observer { get;  }

        IObservable<ObsVal<object, object>> Observable { get; }

        void SetObserv(IObservable<ObsVal<object, object>> observable,
            IObserver<ObsVal<object, object>> observer);

        Background.QueuedBackgroundWorker BackgrWorker { get;  }
    }

    /// <summary>
    /// Follows the string.Format pattern: a format string followed by its arguments.
    /// </summary>
    public delegate void PrintDlgt(string format, params object[] args);

}
