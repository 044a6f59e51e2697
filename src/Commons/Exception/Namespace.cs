namespace IXVEVO.TouchpointAnalyticsClient.Commons.Exception
{
}
