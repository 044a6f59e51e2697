/*
 * Network categories assigned from WLAN authentication. Undefined is the zero default.
 * GetDescription returns the member name, so Home gives "Home".
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Network
{
    public enum NetworkTypeEnum
    {
        Undefined,
        Office,
        Home,
        Public
    }

    public static class NetworkTypeEnumExtensions
    {
        public static string GetDescription(this NetworkTypeEnum networkType, ILog log)
        {
            return networkType.ToString();
        }
    }
}
