using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using System.ComponentModel;
using System.Reflection;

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
            DescriptionAttribute description = typeof(NetworkTypeEnum).GetField(networkType.ToString())?.GetCustomAttribute<DescriptionAttribute>();
            log?.Debug($"Network type '{networkType}' described as '{description?.Description ?? networkType.ToString()}'");
            return description?.Description ?? networkType.ToString();
        }
    }
}
