/*
 * Shows job, popup, login and question prompts and, for external requests, sends the outcome back
 * through MessagingManager. ShowJob and ShowLogin build their window on the WPF dispatcher, then
 * hold the calling thread in a 100 ms polling loop until the window closes or a finish or timeout
 * rule ends the wait. WindowTools realignment is requested around each wait so other windows can
 * move. ShowQuestion does not open a window itself; it raises a static event and awaits a flag set
 * by whoever handles it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.UdpCaller;
using FennoNo.SmartJobManager.Windows.External;
using FennoNo.SmartJobManager.Windows.UI;

namespace FennoNo.SmartJobManager.Windows.Control;

/// <summary>
/// Pairs a display text with a duration.
/// </summary>
public class TimespanComboBoxItem
{
    public string Header { get; set; }
    public TimeSpan Time { get; set; }
}

/// <inheritdoc />
public class NotificationProvider : INotificationProvider
{
    private readonly ILog _log = LogManager.GetLogger(typeof(NotificationProvider));

    /// <inheritdoc />
    public void ShowJob(Job job, bool isExternal = false, bool isFailoverPrinting = false)
    {
        // Declared outside the dispatcher call so the polling loop below can read the window
        // created on the UI thread.
        NotificationWindow notificationWindow = null;
        Application.Current.Dispatcher.Invoke(() =>
        {
            // External jobs get the client idle time, read as minutes, as their maximum print
            // time; local jobs get zero.
            var maxPrintTime = isExternal ? TimeSpan.FromMinutes(UniversalSettings.IdleClientTime) : TimeSpan.Zero;
            notificationWindow = new NotificationWindow(job, isExternal, maxPrintTime, isFailoverPrinting);

            // If the window is already closed, the wait below ends at once. If only the job is
            // finished, the wait ends after about two seconds.
            if (notificationWindow.IsClosed || job.IsFinished) return;
            
            notificationWindow.Show();
            WindowTools.RequestRealign(isExternal);
        });
       

        DateTime startWaitTime = DateTime.UtcNow;
        // The two-second grace counts from the start of waiting, not from when the job finished. A
        // job finishing at 0.5 s ends the wait at about 2.1 s; one finishing at 10 s ends it at
        // the next poll.
        while (!notificationWindow.IsClosed)
        {
            if (job.IsFinished && DateTime.UtcNow - startWaitTime > TimeSpan.FromSeconds(2))
            {
                break;
            }
            Task.Delay(100).Wait();
        }

        // With fewer than two tracked jobs, positions are realigned again after this window is
        // gone.
        if (JobManager.JobCount < 2)
        {
            WindowTools.RequestRealign(isExternal);
        }

        // Project and account fields stay null when nothing was selected; user fields stay null
        // when there is no session.
        if (isExternal)
        {
            // back communication
            int? projectId = notificationWindow.SelectedProject?.Id;
            string accountReference = notificationWindow.SelectedAccount?.Reference;
            string accountType = notificationWindow.SelectedAccount?.Type;
            PrintResponse result = new PrintResponse
            {
                Result = notificationWindow.Result,
                ProjectId = projectId,
                AccountReference = accountReference,
                AccountType = accountType,
                UserId = SessionManager.CurrentSession?.User.Id,
                UserName = SessionManager.CurrentSession?.User.Username
                ,
                IsOnline = notificationWindow.IsOnline
            };
            MessagingManager.Instance.SendPrintResponse(result);
        }
    }

    /// <inheritdoc />
    public void ShowPopup(PopupAction action)
    {
        // A duplicate action is dropped before any UI work is queued.
        if (PopupActionWindow.IsDuplicate(action)) return;

        Application.Current.Dispatcher.Invoke(() =>
        {
            var popup = new PopupActionWindow(action);
            popup.Show();
        });
    }

    /// <inheritdoc />
    public void ShowLogin(bool isExternal = false)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // The close button is made visible on every call, even when the window is already
            // open.
            LoginCredentialsWindow.Instance.Banner.IsCloseVisible = true;

            // The login window is a single instance, so only a call that finds it hidden loads
            // users and shows it; any other call just waits on the same window.
            if (!LoginCredentialsWindow.Instance.Showing)
            {
                if (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList)
                    LoginCredentialsWindow.Instance.LoadUsers();

                LoginCredentialsWindow.Instance.Show();
                LoginCredentialsWindow.Instance.IsExternal = isExternal;
                LoginCredentialsWindow.Instance.Showing = true;
                WindowTools.RequestRealign(isExternal);
            }
        });

        // In local mode the end time is the current time, but the timeout below is checked only in
        // external mode, so local callers wait until the window closes.
        TimeSpan maxWaitTime = isExternal ? TimeSpan.FromMinutes(UniversalSettings.IdleClientTime) : TimeSpan.Zero;
        DateTime endTime = DateTime.UtcNow.Add(maxWaitTime);

        // In external mode, when the window disappears from the sceen due to missing user action it can cause issues due to:
        //   - the window will be open and when its owner is closed the associated notification window and all the other popup windows are closed as well
        //   - the realign method will wait for it to close before updating the other window positions

        // To prevent this, the window will stop "waiting for being closed" if no actions are taken within the set "Client idle time."
        while (!LoginCredentialsWindow.Instance.IsClosed)
        {
            if (isExternal && DateTime.UtcNow >= endTime)
            {
                // Resetting Showing on the UI thread lets a later call show the window again. The
                // window itself is left open.
                Application.Current.Dispatcher.Invoke(() => LoginCredentialsWindow.Instance.Showing = false);
                break;
            }
            Task.Delay(100).Wait();
        }

       

        // need to wait a little till owner loses window focus
        Task.Run(() =>
        {
            // Runs without being awaited, so realignment happens about 50 ms later, after this
            // method may have returned.
            Task.Delay(50).Wait();
            WindowTools.RealignPopups();
        });

        // An external request that ends without a user session, whether cancelled or timed out, is
        // answered with Deleted.
        if (isExternal && SessionManager.UserSession == null)
        {
            // send back deleted
            PrintResponse deletedResponse = new PrintResponse{Result = PrintResult.Deleted};
            MessagingManager.Instance.SendPrintResponse(deletedResponse);
        }
    }

    /// <summary>
    /// Static, so every provider instance shares the same subscribers, which display the question
    /// and set the block object.
    /// </summary>
    public static event EventHandler<NotificationProviderBlockObject> QuestionDisplayRequested;

    /// <inheritdoc />
    public async Task<bool> ShowQuestion(Question question)
    {
        var questionAnswered = new NotificationProviderBlockObject(question);
        QuestionDisplayRequested?.Invoke(null, questionAnswered);
        // Waiting stops when the answer flag is set or when all handlers have unsubscribed. With
        // no subscriber at all, it returns at once without waiting.
        while (!questionAnswered.Value && QuestionDisplayRequested != null)
        {
            await Task.Delay(50);
        }

        return questionAnswered.UserAnswered;
    }
}
