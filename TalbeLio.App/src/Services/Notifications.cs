/*
 * Shows Windows app notifications for scheduled clean results and passes the clicked action on.
 * Register optionally attaches a click handler and then registers with the notification manager;
 * only a successful registration sets _registered, so a failed attempt leaves the door open for
 * another call. LaunchAction reads the same action key when this process was started by a
 * notification click. ShowScheduledResultAsync builds a notification that carries the open-history
 * action and reports whether it shows up among the notifications currently displayed.
 */
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace TalbeLio.App.Services;

/// <summary>
/// Native Windows notifications for scheduled clean results. Clicking one reports its
/// action, either to the running app or as the launch action of a new instance.
/// </summary>
public static class Notifications
{
    public const string ActionKey = "action";
    public const string OpenHistory = "open-history";

    private static bool _registered;

    public static void Register(Action<string>? onInvoked)
    {
        // Later calls return here only after a registration has succeeded; after a failure, the
        // flag stays false.
        if (_registered) return;
        global::Windows.Foundation.TypedEventHandler<AppNotificationManager, AppNotificationActivatedEventArgs>? handler = null;
        try
        {
            if (onInvoked != null)
                AppNotificationManager.Default.NotificationInvoked += handler = (_, e) =>
                {
                    // Clicks whose arguments lack the action key are ignored.
                    if (e.Arguments.TryGetValue(ActionKey, out var action)) onInvoked(action);
                };
            AppNotificationManager.Default.Register();
            _registered = true;
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
                                     or InvalidOperationException
                                     or UnauthorizedAccessException)
        {
            // The retry attaches its own handler, so this attempt's one is removed.
            if (handler != null) AppNotificationManager.Default.NotificationInvoked -= handler;
            TestHooks.Event("notification-register-failed", e.Message);
        }
    }

    /// <summary>The action this process was launched for (COM activation), if any.</summary>
    public static string? LaunchAction()
    {
        try
        {
            var args = AppInstance.GetCurrent().GetActivatedEventArgs();
            // A value comes back only for a notification activation whose arguments carry the
            // action key. Any other launch kind, or a COM or invalid-operation failure, yields
            // null.
            if (args.Kind == ExtendedActivationKind.AppNotification
                && args.Data is AppNotificationActivatedEventArgs a
                && a.Arguments.TryGetValue(ActionKey, out var action)) return action;
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
                                     or InvalidOperationException)
        {
        }

        return null;
    }

    public static async Task<bool> ShowScheduledResultAsync(long reviewableBytes,
        int movedCount, long movedBytes)
    {
        // A zero moved count chooses the review texts with the reviewable size. Otherwise the done
        // texts get the moved size and count, so 3 files of 1536 bytes give size "1.5 KB" and
        // count 3.
        var title = L.Get(movedCount == 0 ? "winapp.notify.reviewTitle" : "winapp.notify.doneTitle");
        var body = movedCount == 0
            ? L.Format("winapp.notify.reviewBody", ("size", L.Bytes(reviewableBytes)))
            : L.Format("winapp.notify.doneBody",
                ("size", L.Bytes(movedBytes)), ("count", (long)movedCount));
        try
        {
            var builder = new AppNotificationBuilder()
                .AddArgument(ActionKey, OpenHistory)
                .AddText(title)
                .AddText(body);
            // The extra button appears only when something was moved. Both the body and the button
            // carry the same open-history action.
            if (movedCount > 0)
                builder.AddButton(new AppNotificationButton(L.Get("winapp.notify.reviewButton"))
                    .AddArgument(ActionKey, OpenHistory));
            var notification = builder.BuildNotification();
            AppNotificationManager.Default.Show(notification);
            // Show returns nothing, so the method lists the shown notifications and returns true
            // only if this one's Id is among them.
            var shown = await AppNotificationManager.Default.GetAllAsync();
            return shown.Any(x => x.Id == notification.Id);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
                                     or InvalidOperationException
                                     or UnauthorizedAccessException)
        {
            TestHooks.Event("notification-failed", e.Message);
        }

        return false;
    }
}
