/*
 * Defines the base event type, stamped with local time when it is created, and the abstract
 * subscriber that NetworkOutageEventPublisher routes events to.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.EventMonitor
{
    public class MonitorModel
    {
        public DateTime EventTime { get; set; } = DateTime.Now;
    }

    public abstract class Subscriber
    {
        public abstract string Name { get; }

        public abstract Type DataClassType { get; }

        /// <summary>
        /// Matched with IsInstanceOfType against each published model.
        /// </summary>
        public abstract Type MonitorModel { get; }

        public abstract void AfterSubscribe();

        public abstract void DeleteSnapshotOnTaskCancel();

        public abstract void ProcessMessage(MonitorModel message);
    }
}
