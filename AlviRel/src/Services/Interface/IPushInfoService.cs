/*
 * Contract exposing one query: whether push notifications are enabled.
 */
namespace AlviRel.Services.Interface
{
    public interface IPushInfoService
    {
        bool GetPushNotificationsEnabled();
    }
}
