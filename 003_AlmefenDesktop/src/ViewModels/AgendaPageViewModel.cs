/*
 * Backs an agenda page that lists tasks, shows them on a Monday-first six-week month grid and
 * edits one task at a time through flat bound fields. Reload fetches rows from the agenda service,
 * filters them by the route suffix, restores the selection by Id and rebuilds the grid. Load
 * copies the selection, or defaults, into the fields and records a JSON snapshot as the baseline.
 * IsDirty compares the current snapshot with that baseline, and selection changes, day picks, new
 * and search are refused while it is true. Save, snooze and delete run through Run, then clear the
 * baseline and call Reload followed by Load.
 */
using Newtonsoft.Json;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Desktop.Commands;
using Almefen.Desktop.Navigation;
using Almefen.Desktop.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace Almefen.Desktop.ViewModels
{
    public sealed class AgendaPageViewModel : PageViewModel
    {
        // Validate and normalize a local time-of-day before composing local instants.
        private static TimeSpan Time(string value)
        {
            // Accepts only two-digit hours and minutes separated by a colon, so "09:30" gives
            // 9h30m; any other text throws ArgumentException("AgendaInvalid"), which Save's Run
            // turns into the Status text.
            if (!TimeSpan.TryParseExact(value, @"hh\:mm", CultureInfo.InvariantCulture, out var time) || time.TotalHours >= 24) throw new ArgumentException("AgendaInvalid");
            return time;
        }

        // Build a complete monthly grid and group tasks by each day they span.
        private void Calendar()
        {
            Days.Clear();
            // Shifts DayOfWeek so Monday maps to 0 and Sunday to 6; a month starting on Wednesday
            // (3) gets offset 2, and the grid opens on the Monday two days earlier.
            var offset = ((int)month.DayOfWeek + 6) % 7;
            var first = month.AddDays(-offset);
            // The grid reads the unfiltered service list rather than Items, so route filters do
            // not hide tasks on the calendar.
            var all = service.List();
            // Forty-two cells are six full weeks, which covers the worst case of a 31-day month
            // with a six-day offset (37 cells).
            for (var i = 0; i < 42; i++)
            {
                var day = first.AddDays(i);
                Days.Add(new CalendarDay
                {
                    Date = day,
                    InMonth = day.Month == month.Month,
                    Items = all.Where(a => a.Due.Date == day.Date || (a.Start.HasValue && a.Start.Value.Date <= day.Date && a.Due.Date >= day.Date)).ToArray()
                });
            }
            RaisePropertyChanged(nameof(MonthLabel));
        }

        // Compare every visible value so navigation cannot obscure a pending edit.
        private string Snapshot()
        {
            return JsonConvert.SerializeObject(new { TaskTitle, Notes, Due, Completed, Priority, Shared, AssigneeId, StartDate, StartTime, DueTime, ReminderEnabled, ReminderMinutes, Location });
        }

        private readonly IAgendaService service;
        private readonly IAppLogger logger;
        public ObservableCollection<AgendaItem> Items { get; } = new ObservableCollection<AgendaItem>();
        /// <summary>
        /// Ignored while Reload rebuilds Items. While edits are pending, the change is refused and
        /// Selected is re-raised so the bound list falls back to the current item.
        /// </summary>
        public AgendaItem Selected { get { return selected; } set { if (loading) return; if (IsDirty) { Status = Text.Get("InventorySaveOrCancel"); RaisePropertyChanged(nameof(Selected)); return; } if (SetProperty(ref selected, value, nameof(Selected))) Load(); } }
        public string TaskTitle { get; set; } = "";
        public string Notes { get; set; } = "";
        public DateTime? Due { get; set; } = DateTime.Today;
        public bool Completed { get; set; }
        public int Priority { get; set; } = 1;
        public bool Shared { get; set; }
        public long? AssigneeId { get; set; }
        public IReadOnlyList<UserAccount> Users { get; private set; } = new UserAccount[0];
        public DateTime? StartDate { get; set; }
        public string StartTime { get; set; } = "09:00";
        public string DueTime { get; set; } = "17:00";
        public bool ReminderEnabled { get; set; }
        public int ReminderMinutes { get; set; } = 15;
        public string Location { get; set; } = "";
        public ObservableCollection<CalendarDay> Days { get; } = new ObservableCollection<CalendarDay>();
        private DateTime month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Display the visible month in the current UI culture.
        public string MonthLabel { get { return month.ToString("MMMM yyyy", CultureInfo.CurrentUICulture); } }
        // Use abbreviated native weekday names for the fixed Monday-first header.
        public string[] Weekdays { get { return new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }.Select(d => CultureInfo.CurrentUICulture.DateTimeFormat.GetAbbreviatedDayName(d)).ToArray(); } }
        public ICommand PreviousMonthCommand { get; }
        public ICommand NextMonthCommand { get; }
        public ICommand TodayCommand { get; }
        public ICommand SelectDayCommand { get; }
        public ICommand SnoozeCommand { get; }
        public ICommand SearchCommand { get; }
        private string status = "";
        public string Status { get { return status; } private set { SetProperty(ref status, value); } }
        /// <summary>
        /// A null baseline means nothing to compare against, so the page counts as clean.
        /// </summary>
        public bool IsDirty { get { return baseline != null && Snapshot() != baseline; } }
        public ICommand NewCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand ResetCommand { get; }
        public ICommand DeleteCommand { get; }
        public AgendaPageViewModel(NavigationRoute route, IAgendaService service, IAppLogger logger) : base(route)
        {
            this.service = service;
            this.logger = logger;
            // CanExecute keeps month navigation within the years 2000 to 2100.
            PreviousMonthCommand = new RelayCommand(_ => { month = month.AddMonths(-1); Calendar(); }, _ => month.Year > 2000);
            NextMonthCommand = new RelayCommand(_ => { month = month.AddMonths(1); Calendar(); }, _ => month.Year < 2100);
            TodayCommand = new RelayCommand(_ => { month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); Calendar(); });
            SelectDayCommand = new RelayCommand(p =>
            {
                if (IsDirty) { Status = Text.Get("InventorySaveOrCancel"); return; }
                if (p is CalendarDay day)
                {
                    // Clears the selection and loads default fields, then prefills both dates with
                    // the clicked day. The baseline is retaken so these prefilled dates do not
                    // count as an edit.
                    selected = null;
                    RaisePropertyChanged(nameof(Selected));
                    Load();
                    Due = day.Date;
                    StartDate = day.Date;
                    RaisePropertyChanged(nameof(Due));
                    RaisePropertyChanged(nameof(StartDate));
                    baseline = Snapshot();
                }
            });
            SearchCommand = new RelayCommand(_ =>
            {
                if (IsDirty) { Status = Text.Get("InventorySaveOrCancel"); return; }
                Reload();
            });
            // Pushes the reminder to fifteen minutes from now, passing the revision. The baseline
            // is cleared before Reload and Load, which rebuild the fields and take a fresh
            // baseline.
            SnoozeCommand = new RelayCommand(p => Run(() => { service.Snooze(selected.Id, selected.Revision, DateTime.Now.AddMinutes(15)); baseline = null; Reload(); Load(); Status = Text.Get("AgendaSnoozed"); }), _ => selected != null && !IsDirty);
            NewCommand = new RelayCommand(_ =>
            {
                if (IsDirty) { Status = Text.Get("InventorySaveOrCancel"); return; }
                selected = null;
                RaisePropertyChanged(nameof(Selected));
                Load();
            });
            // Discards pending edits by recopying the selected item, or the defaults when nothing
            // is selected.
            ResetCommand = new RelayCommand(_ => Load());
            SaveCommand = new RelayCommand(_ => Run(() =>
            {
                // 10080 minutes is seven days, the widest reminder lead allowed.
                if (ReminderMinutes < 0 || ReminderMinutes > 10080) throw new ArgumentException("AgendaInvalid");
                // New tasks get a fresh 32-hex-digit GUID and revision 0. The item returned by the
                // service becomes the selection.
                selected = service.Save(new AgendaItem
                {
                    Id = selected?.Id ?? Guid.NewGuid().ToString("N"),
                    Revision = selected?.Revision ?? 0,
                    Title = TaskTitle,
                    Notes = Notes,
                    Due = (Due ?? throw new ArgumentException("AgendaInvalid")).Date + Time(DueTime),
                    Completed = Completed,
                    Priority = Priority,
                    Shared = Shared,
                    AssigneeId = Shared && AssigneeId.GetValueOrDefault() > 0 ? AssigneeId : null,
                    Start = StartDate?.Date + Time(StartTime),
                    ReminderAt = ReminderEnabled ? (StartDate?.Date + Time(StartTime) ?? Due.Value.Date + Time(DueTime)).AddMinutes(-ReminderMinutes) : (DateTime?)null,
                    Location = Location
                });
                baseline = null;
                Reload();
                Load();
                Status = Text.Get("CatalogSaved");
            }));
            DeleteCommand = new RelayCommand(_ => Run(() => { service.Delete(selected.Id, selected.Revision); selected = null; baseline = null; Reload(); Load(); }), _ => selected != null && !IsDirty);
            // Fills the list, users and calendar, then copies the initial selection (none) into
            // the fields.
            Reload();
            Load();
        }
        /// <summary>
        /// Any exception becomes the Status message built by CatalogUi.Failure with the logger, so
        /// the page stays usable.
        /// </summary>
        private void Run(Action action) { try { action(); } catch (Exception exception) { Status = CatalogUi.Failure(logger, exception); } }
        private AgendaItem selected;
        private string baseline;
        private bool loading;
        private void Reload()
        {
            // Blocks the Selected setter while Items is cleared and refilled, so the binding
            // cannot trigger Load or the dirty check midway.
            loading = true;
            try
            {
                Run(() =>
                {
                    // Prepends an entry with Id 0 labelled by the "AgendaTeam" text to the users
                    // from the service.
                    Users = new[] { new UserAccount { Id = 0, DisplayName = Text.Get("AgendaTeam") } }.Concat(service.Users()).ToArray();
                    RaisePropertyChanged(nameof(Users));
                    var selectedId = selected?.Id;
                    Items.Clear();
                    // A route ending in "/shared" keeps only shared tasks; one ending in
                    // "/reminders" keeps only unfinished tasks that have a reminder.
                    foreach (var row in service.List().Where(i => !Route.Id.EndsWith("/shared") || i.Shared).Where(i => !Route.Id.EndsWith("/reminders") || (i.ReminderAt.HasValue && !i.Completed))) Items.Add(row);
                    // Restores the selection by Id from the fresh rows; it becomes null if the
                    // task no longer exists.
                    selected = Items.FirstOrDefault(i => i.Id == selectedId);
                    Calendar();
                });
            }
            finally
            {
                loading = false;
                // Re-raised after the flag drops so the view reselects the restored item.
                RaisePropertyChanged(nameof(Selected));
            }
        }
        // Copy the current DTO selection into the editable page fields.
        private void Load()
        {
            TaskTitle = selected?.Title ?? "";
            Notes = selected?.Notes ?? "";
            Due = selected?.Due ?? DateTime.Today;
            Completed = selected?.Completed ?? false;
            Priority = selected?.Priority ?? 1;
            // A new task on the shared route starts out shared.
            Shared = selected?.Shared ?? Route.Id.EndsWith("/shared");
            AssigneeId = selected?.AssigneeId ?? 0;
            StartDate = selected?.Start?.Date;
            StartTime = selected?.Start?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "09:00";
            DueTime = selected?.Due.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "17:00";
            ReminderEnabled = selected?.ReminderAt != null;
            // Recovers the lead time from the stored instants: due 17:00 with reminder 16:45 gives
            // 15. The cast drops any fraction of a minute.
            ReminderMinutes = selected?.ReminderAt == null ? 15 : (int)((selected.Start ?? selected.Due) - selected.ReminderAt.Value).TotalMinutes;
            Location = selected?.Location ?? "";
            // Taken after every field is set, so freshly loaded values never count as pending
            // edits.
            baseline = Snapshot();
            foreach (var property in new[] { nameof(TaskTitle), nameof(Notes), nameof(Due), nameof(Completed), nameof(Priority), nameof(IsDirty), nameof(Shared), nameof(AssigneeId), nameof(StartDate), nameof(StartTime), nameof(DueTime), nameof(ReminderEnabled), nameof(ReminderMinutes), nameof(Location) })
                RaisePropertyChanged(property);
        }
    }
}
