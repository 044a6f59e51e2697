/*
 * Event ids passed to the event log wrapper. The explicit numbers are what gets recorded, so
 * changing a value changes the id that is logged.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public enum WindowsEventCodes
    {
        NetworkGeneralError = 7260,
        NetworkAdapterProviderWMIQueryFailureError = 7261,
        NetworkOutageProviderCoreErrorCode = 7630,
        NetworkOutageSnapShot = 7631,
        NetworkOutageFpayLoadDir_Found_Event = 7632,
        NetworkProcessMonitorProviderGeneralError = 7740,
        NetworkProcessMonitorProviderNoConnectedAdapterDataError = 7741,
        NetworkProcessMonitorProviderWMIQueryFailureError = 7742
    }
}
