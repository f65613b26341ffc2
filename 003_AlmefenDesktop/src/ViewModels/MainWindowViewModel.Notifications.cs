/*
 * Runs the notification panel. Commands open it, load alerts from the notification service on a
 * worker thread, navigate to an alert's route and mark alerts read. Read state is a set of alert
 * keys per signed-in user, kept in a JSON file under the workspace Settings folder and reloaded
 * when the user changes. ResetNotifications bumps a generation counter, so a refresh that finishes
 * after a logout or disposal drops its results. InitializeNotifications must run before the
 * commands are used, because they start out null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Resources;
using Almefen.Desktop.Views;
using Almefen.Domain.Entities;

namespace Almefen.Desktop.ViewModels;

public sealed partial class MainWindowViewModel
{
    private CultureInfo notificationsLanguage = null!;
    private INotificationService? notificationsService;
    private bool notificationsRefreshing;
    private bool notificationsDisposed;
    private int notificationGeneration;
    private bool notificationsOpen;
    private string? readScope;
    private string notificationsStatus = "";
    /// <summary>
    /// Keys of the alerts the current user has read. The set is cleared when the user scope changes
    /// or notifications are reset.
    /// </summary>
    private readonly HashSet<string> readAlerts = new(StringComparer.Ordinal);

    public ObservableCollection<NotificationItemViewModel> Notifications { get; } = new();
    public int UnreadNotificationCount => Notifications.Count(n => n.IsUnread);
    public bool HasUnreadNotifications => UnreadNotificationCount > 0;
    public bool HasNotifications => Notifications.Count > 0;
    public bool IsNotificationsOpen { get => notificationsOpen; set => SetProperty(ref notificationsOpen, value); }
    public string NotificationsStatus { get => notificationsStatus; private set => SetProperty(ref notificationsStatus, value); }
    public ICommand ToggleNotificationsCommand { get; private set; } = null!;
    public ICommand OpenNotificationCommand { get; private set; } = null!;
    public ICommand MarkNotificationsReadCommand { get; private set; } = null!;
    public ICommand RefreshNotificationsCommand { get; private set; } = null!;

    private void InitializeNotifications(INotificationService service)
    {
        notificationsService = service;
        notificationsLanguage = CultureInfo.CurrentUICulture;
        // Opening the panel triggers a refresh; closing it does not.
        ToggleNotificationsCommand = new RelayCommand(async _ =>
        {
            IsNotificationsOpen = !IsNotificationsOpen;
            if (IsNotificationsOpen) await RefreshNotificationsAsync();
        });
        RefreshNotificationsCommand = new RelayCommand(async _ => await RefreshNotificationsAsync(), _ => !notificationsRefreshing);
        OpenNotificationCommand = new RelayCommand(parameter =>
        {
            if (parameter is not NotificationItemViewModel item) return;
            IsNotificationsOpen = false;
            Navigate(item.Alert.Route);
            // The alert is marked read only if navigation actually reached its route, so an alert
            // whose route was not opened stays unread.
            if (CurrentPage?.Route.Id == item.Alert.Route)
            {
                item.IsRead = true;
                readAlerts.Add(item.Alert.Key);
                PersistReadAlerts();
                UpdateNotificationCounters();
            }
        }, parameter => parameter is NotificationItemViewModel);
        // Marks every listed alert read and saves once. The command is enabled only while unread
        // alerts exist.
        MarkNotificationsReadCommand = new RelayCommand(_ =>
        {
            foreach (var item in Notifications)
            {
                item.IsRead = true;
                readAlerts.Add(item.Alert.Key);
            }
            PersistReadAlerts();
            UpdateNotificationCounters();
        }, _ => HasUnreadNotifications);
    }

    private void UpdateNotificationCounters()
    {
        RaisePropertyChanged(nameof(UnreadNotificationCount));
        RaisePropertyChanged(nameof(HasUnreadNotifications));
        RaisePropertyChanged(nameof(HasNotifications));
        // Makes WPF re-query CanExecute, since the command predicates depend on these counts.
        CommandManager.InvalidateRequerySuggested();
    }

    private void ResetNotifications()
    {
        // Incrementing the generation makes any refresh still awaiting the service discard its
        // result.
        notificationGeneration++;
        Notifications.Clear();
        readAlerts.Clear();
        readScope = null;
        IsNotificationsOpen = false;
        NotificationsStatus = "";
        UpdateNotificationCounters();
    }

    /// <summary>
    /// readScope is part of the file name, giving one file per user id. PersistReadAlerts does
    /// nothing while readScope is null.
    /// </summary>
    private string ReadAlertsPath => Path.Combine(WorkspacePath, "Settings", "notifications-read-" + readScope + ".json");

    private void LoadReadAlerts(long actor)
    {
        var scope = actor.ToString(CultureInfo.InvariantCulture);
        // Loading again for the same user keeps the in-memory set instead of rereading the file.
        if (readScope == scope) return;
        readAlerts.Clear();
        readScope = scope;
        try
        {
            // Files over 64 KiB are ignored, keys longer than 200 characters are skipped, and at
            // most 500 keys are loaded. A read or parse error is only logged.
            if (File.Exists(ReadAlertsPath) && new FileInfo(ReadAlertsPath).Length <= 65_536)
            {
                foreach (var key in (JsonConvert.DeserializeObject<string[]>(File.ReadAllText(ReadAlertsPath))
                     ?? Array.Empty<string>()).Where(k => k is { Length: <= 200 }).Take(500)) readAlerts.Add(key);
            }
        }
        catch (Exception exception) { logger.Error("Cannot load notification read state.", exception); }
    }

    private void PersistReadAlerts()
    {
        if (readScope is null) return;
        try
        {
            // Keys of alerts now shown as read come first, then stored keys in ordinal order.
            // After duplicates are removed only 500 are kept, so keys of the current alerts win
            // when the cap is reached.
            var values = Notifications.Where(n => n.IsRead).Select(n => n.Alert.Key)
                .Concat(readAlerts.OrderBy(k => k, StringComparer.Ordinal))
                .Distinct(StringComparer.Ordinal).Take(500).ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(ReadAlertsPath)!);
            // The list is written to a .tmp file and then swapped in with File.Replace or
            // File.Move, so the existing file is not left half-written. After success, the
            // in-memory set is replaced by the saved list.
            var temporaryPath = ReadAlertsPath + ".tmp";
            File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(values));
            if (File.Exists(ReadAlertsPath)) File.Replace(temporaryPath, ReadAlertsPath, null);
            else File.Move(temporaryPath, ReadAlertsPath);
            readAlerts.Clear();
            foreach (var key in values) readAlerts.Add(key);
        }
        catch (Exception exception)
        {
            logger.Error("Cannot save notification read state.", exception);
            NotificationsStatus = Text.Get("NotificationsSaveError", notificationsLanguage);
        }
    }

    public async Task RefreshNotificationsAsync()
    {
        if (notificationsService is null || notificationsRefreshing || notificationsDisposed)
            return;
        // The refresh is skipped while a form is busy or another refresh is running.
        if (HasBusyCatalogForms)
            return;
        var actor = security?.Current;
        if (actor is null)
        {
            ResetNotifications();
            return;
        }
        // Example: a refresh starts at generation 3. If the user logs out meanwhile,
        // ResetNotifications raises the counter to 4, and the loaded alerts are dropped when they
        // arrive.
        var generation = notificationGeneration;
        var user = actor.Id;
        notificationsRefreshing = true;
        NotificationsStatus = Text.Get("NotificationsLoading", notificationsLanguage);
        CommandManager.InvalidateRequerySuggested();
        try
        {
            var alerts = await Task.Run<IReadOnlyList<BusinessNotification>>(() => notificationsService.List());
            if (notificationsDisposed || generation != notificationGeneration)
                return;
            // If the signed-in user changed during the load, the result is discarded and the list
            // is cleared.
            if (security?.Current?.Id != user)
            {
                ResetNotifications();
                return;
            }
            // Read state is loaded for this user before the items are built, so each item's read
            // flag comes from that user's file.
            LoadReadAlerts(user);
            Notifications.Clear();
            foreach (var alert in alerts)
                Notifications.Add(new NotificationItemViewModel(alert, readAlerts.Contains(alert.Key), notificationsLanguage));
            NotificationsStatus = Text.Get("NotificationsChecked", notificationsLanguage) + " " + DateTime.Now.ToString("HH:mm");
            UpdateNotificationCounters();
        }
        catch (Exception exception)
        {
            logger.Error("Notification check failed.", exception);
            // An error replaces the status only when no reset or disposal happened meanwhile.
            if (generation == notificationGeneration && !notificationsDisposed)
                NotificationsStatus = Text.Get("NotificationsError", notificationsLanguage);
        }
        finally
        {
            // The flag is cleared in finally so that a failed refresh does not block later ones.
            notificationsRefreshing = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
