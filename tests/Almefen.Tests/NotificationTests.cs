/*
 * Checks that an empty stock raises one urgent stock-out alert whose key stays the same across
 * calls. The alert disappears once stock is adjusted in, and nothing is listed after logout.
 */
using System.Linq;
using Almefen.Infrastructure.Repositories;
using Xunit;

namespace Almefen.Tests;

public class NotificationTests
{
    [Fact]
    public void EmptyStockIsAStableUrgentAlertUntilStockArrives()
    {
        // The Stocked setup saves one product with no stock, which is the single item behind Count
        // 1.
        using var s = new StockTests.Stocked();
        var w = s.Workspace;
        var notifications = new NotificationService(w.Sqlite, w.Security, new AgendaService(w.Sqlite, w.Security, w.Features));
        var alert = notifications.List().First();
        Assert.True(alert.Urgent && alert.TextKey == "AlertStockOut" && alert.Count == 1);
        Assert.Equal(alert.Key, notifications.List().First().Key);
        s.Stock.Adjust(s.Request(s.Main, 3m));
        Assert.DoesNotContain(notifications.List(), n => n.TextKey == "AlertStockOut");
        w.Security.Logout();
        Assert.Empty(notifications.List());
    }
}
