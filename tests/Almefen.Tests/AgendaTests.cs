/*
 * Checks the agenda service on one item. A save starts at revision 1 and records the signed-in
 * user as owner. A reminder set in the past stays due until it is snoozed. A stale revision is
 * refused, and listing fails once the user logs out.
 */
using System;
using System.Linq;
using Almefen.Application.DTO;
using Almefen.Infrastructure.Repositories;
using Xunit;

namespace Almefen.Tests;

public class AgendaTests
{
    [Fact]
    public void PrivateItemIsSavedWithRevisionsRemindsUntilSnoozedAndStaleSavesConflict()
    {
        using var w = new Workspace();
        var agenda = new AgendaService(w.Sqlite, w.Security, w.Features);
        var now = new DateTime(2026, 12, 25, 9, 0, 0);
        // The reminder lies one hour before now, so the item is already due at the first Reminders
        // check.
        var saved = agenda.Save(new AgendaItem { Title = "Relancer le client", Due = now.AddDays(1), ReminderAt = now.AddHours(-1) });
        Assert.Equal(1, saved.Revision);
        Assert.Equal(w.Security.Current.Id, agenda.List().Single().OwnerId);
        Assert.Equal(saved.Id, agenda.Reminders(now).Single().Id);
        // Snoozing to two hours later hides the item at now and shows it again three hours later.
        agenda.Snooze(saved.Id, saved.Revision, now.AddHours(2));
        Assert.Empty(agenda.Reminders(now));
        Assert.Single(agenda.Reminders(now.AddHours(3)));
        saved.Revision = 0;
        Assert.Equal("AgendaConflict", Assert.Throws<InvalidOperationException>(() => agenda.Save(saved)).Message);
        w.Security.Logout();
        Assert.Throws<UnauthorizedAccessException>(() => agenda.List());
    }
}
