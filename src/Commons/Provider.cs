/*
 * Base for the data sources that Program runs once per cycle. Each provider gets a state file
 * named after its Name and pushes its records into the collector. DefaultErrorCode is the event id
 * Program logs when collection throws.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using System;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public abstract class Provider
    {
        public abstract string Name { get; }

        public abstract Type DataClassType { get; }

        public abstract WindowsEventCodes DefaultErrorCode { get; }

        public abstract void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector);

        protected void CollectDataClasses<T>(List<T> dataClasses, IDataClassCollector dataClassCollector) where T : DataClass
        {
            // Items go to the collector in list order. An exception from Collect stops the loop
            // and propagates to the caller.
            foreach (T dataClass in dataClasses)
            {
                dataClassCollector.Collect(dataClass);
            }
        }

        /// <summary>
        /// Adds only the IDetectable constraint, then collects exactly as CollectDataClasses does.
        /// </summary>
        protected void CollectDetectableDataClasses<T>(List<T> dataClasses, IDataClassCollector dataClassCollector) where T : DataClass, IDetectable
        {
            CollectDataClasses(dataClasses, dataClassCollector);
        }
    }
}
