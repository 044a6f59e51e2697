/*
 * Json.NET ISO date converter that writes timestamps to the millisecond with no time-zone suffix,
 * for example T14:05:09.123.
 */
using Newtonsoft.Json.Converters;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    public class TouchpointAnalyticsClientDateTimeConverter : IsoDateTimeConverter
    {
        public TouchpointAnalyticsClientDateTimeConverter()
        {
            DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fff";
        }
    }
}
