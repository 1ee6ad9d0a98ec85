namespace IXVEVO.TouchpointAnalyticsClient.API.Providers
{
    /// <summary>A provider plug-in; one with work to do inside the service gives a service module.</summary>
    public abstract class Provider
    {
        public virtual string Name => GetType().Name;

        /// <summary>The part of the provider run by the service; null when it has none.</summary>
        public virtual IServiceModule ServiceModule => null;
    }

    /// <summary>The part of a provider that the service sets up, runs at its sample frequency and closes.</summary>
    public interface IServiceModule
    {
        void Setup(Provider provider);

        void Run();

        void Close();
    }

    /// <summary>
    /// A V1 monitor plug-in: set up once, run at each sample to give its data classes
    /// (<typeparamref name="T"/> is an IEnumerable of a MonitorDataClass), closed at stop.
    /// </summary>
    public interface IProvider<out T>
    {
        string Name { get; }

        void Setup();

        T Run();

        void Close();
    }
}
