// Stand-in for the host's notification manager plug-in: records calls, shows nothing, answers from settable values.
using Torritix.DordeTor.Client.DomainModel.Iot;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface INotificationManager
    {
        Task<bool> DeleteNotificationAsync(ENotificationName notificationName, string source = null);
        Task<UserNotificationState> GetNotificationStateAsync(int notificationState);
        Task<UserNotificationState> GetNotificationStateAsync(EProductNotificationCondition condition);
        Task<bool> IsWindowsNotificationSettingEnabledAsync();
        Task ProcessAddOnAsync(List<string> addOnIds);
        Task<NotificationBehavior> ProcessNotificationAsync(ENotificationName notificationName, string source);
        Task<bool> UpdateWacNotificationStatusAsync(ENotificationName notificationName, ENotificationStatus status, string source);
    }

    public class NotificationManagerStandIn : StandInBase, INotificationManager
    {
        public UserNotificationState UserState { get; set; }
        public bool WindowsNotificationsEnabled { get; set; } = true;
        /// <summary>Whether a processed notification counts as shown to the user.</summary>
        public bool ShownToUser { get; set; } = true;
        /// <summary>The notification state answered with a processed notification (a WindowsNotificationState value).</summary>
        public int NotificationState { get; set; }

        public Task<bool> DeleteNotificationAsync(ENotificationName notificationName, string source = null)
        {
            Record(nameof(DeleteNotificationAsync), notificationName, source);
            return Task.FromResult(true);
        }

        public Task<UserNotificationState> GetNotificationStateAsync(int notificationState)
        {
            Record(nameof(GetNotificationStateAsync), notificationState);
            return Task.FromResult(UserState);
        }

        public Task<UserNotificationState> GetNotificationStateAsync(EProductNotificationCondition condition)
        {
            Record(nameof(GetNotificationStateAsync), condition);
            return Task.FromResult(UserState);
        }

        public Task<bool> IsWindowsNotificationSettingEnabledAsync()
        {
            Record(nameof(IsWindowsNotificationSettingEnabledAsync));
            return Task.FromResult(WindowsNotificationsEnabled);
        }

        public Task ProcessAddOnAsync(List<string> addOnIds)
        {
            Record(nameof(ProcessAddOnAsync), addOnIds);
            return Task.CompletedTask;
        }

        public Task<NotificationBehavior> ProcessNotificationAsync(ENotificationName notificationName, string source)
        {
            Record(nameof(ProcessNotificationAsync), notificationName, source);
            return Task.FromResult(new NotificationBehavior { IsShownToUser = ShownToUser, NotificationState = NotificationState });
        }

        public Task<bool> UpdateWacNotificationStatusAsync(ENotificationName notificationName, ENotificationStatus status, string source)
        {
            Record(nameof(UpdateWacNotificationStatusAsync), notificationName, status, source);
            return Task.FromResult(true);
        }
    }
}
