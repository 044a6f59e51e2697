/*
 * Small shared contracts: a sink for DataClass records, an item carrying an ID, a Setup/Run/Close
 * module lifecycle, and a publisher/subscriber pair in which the subscriber is handed the
 * publisher so it can read state from it.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IDataClassCollector
    {
        void Collect(DataClass dataClass);
    }

    public interface IDetectable
    {
        string ID { get; }
    }

    public interface IServiceMonitorModule<T>
    {
        void Setup();

        void Close();

        T Run();
    }

    public interface IPublisher<T>
    {
        void Attach(ISubscriber<T> subscriber);

        void Detach(ISubscriber<T> subscriber);
    }

    public interface ISubscriber<T>
    {
        void Notified(IPublisher<T> publisher);
    }
}
