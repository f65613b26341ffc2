/*
 * Polls the agenda service for reminders due now and exposes their count through ReminderCount and
 * HasReminders. It posts a notification only when a reminder appears that was not in the previous
 * result. Reminders are keyed by id and revision, so an edited reminder counts as new again, and
 * keys missing from the latest result are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almefen.Desktop.Resources;

namespace Almefen.Desktop.ViewModels;

public sealed partial class MainWindowViewModel
{
    private int reminderCount;
    private readonly HashSet<string> reminded = new();

    public int ReminderCount { get => reminderCount; private set { SetProperty(ref reminderCount, value); RaisePropertyChanged(nameof(HasReminders)); } }
    public bool HasReminders => ReminderCount > 0;

    public void CheckAgendaReminders()
    {
        // With no agenda service or no signed-in user the check is skipped, and ReminderCount
        // keeps its last value.
        if (agenda is null || security?.Current is null) return;
        try
        {
            var reminders = agenda.Reminders(DateTime.Now);
            ReminderCount = reminders.Count;
            var keys = reminders.Select(i => i.Id + ":" + i.Revision).ToArray();
            reminded.RemoveWhere(key => !keys.Contains(key));
            var newest = false;
            foreach (var key in keys)
                if (reminded.Add(key)) newest = true;
            if (newest)
                Notify(Text.Get("AgendaReminderCount") + " " + reminders.Count + " · " + string.Join(" / ", reminders.Take(3).Select(i => i.Title)));
        }
        catch (Exception exception)
        {
            logger.Error("Agenda reminder check failed.", exception);
        }
    }
}
