namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    /// <summary>
    /// A subscriber plug-in of the event monitors: it subscribes itself to a publisher of
    /// <typeparamref name="T"/> messages (called by name by the publisher that creates it).
    /// </summary>
    public interface IObserverModel<T> where T : MonitorModels.MonitorModel
    {
        void BeginSubscription(IObservableModel<T> provider);
    }
}
