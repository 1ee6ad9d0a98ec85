using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>A publisher of <typeparamref name="T"/> messages that observers subscribe to.</summary>
    public interface IObservableModel<T> where T : MonitorModels.MonitorModel
    {
        /// <summary>Subscribes the observer; returns what ends the subscription (null when refused).</summary>
        IDisposable Subscribe(IObserver<T> observer);
    }
}
