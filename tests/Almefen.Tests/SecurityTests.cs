/*
 * Covers login lockout, the checks of the secured repository wrapper and password change. A
 * miscased password counts as a failure, so five failures in a row block even the correct
 * password. The wrapper refuses a user id other than the signed-in one, and refuses any call after
 * logout.
 */
using System;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Infrastructure.Repositories;
using Xunit;

namespace Almefen.Tests;

public class SecurityTests
{
    [Fact]
    public void FiveFailedLoginsLockTheAccountEvenForTheRightPassword()
    {
        using var w = new Workspace(login: false);
        // test1234 differs from Test1234 only by case and counts as the first of the five
        // failures.
        Assert.False(w.Security.Login("admin", "test1234"));
        for (int i = 0; i < 4; i++) Assert.False(w.Security.Login("admin", "mauvais"));
        // The correct password now fails because the account is locked after five failures.
        Assert.False(w.Security.Login("admin", "Test1234"));
        Assert.Null(w.Security.Current);
    }

    [Fact]
    public void SecuredRepositoryDeniesCallsAfterLogoutAndUserIdsOfAnotherActor()
    {
        using var w = new Workspace();
        var stock = w.Secured<IStockRepository>(new StockRepository(w.Sqlite));
        long user = w.Security.Current.Id;
        Assert.Equal("SecurityActorMismatch", Assert.Throws<UnauthorizedAccessException>(() =>
            stock.Adjust(new StockRequest { OperationKey = "K", UserId = user + 1 })).Message);
        w.Security.Logout();
        // After logout even the read-only Options call is denied.
        Assert.Equal("SecurityDenied", Assert.Throws<UnauthorizedAccessException>(() => stock.Options()).Message);
    }

    [Fact]
    public void PasswordChangeNeedsTheOldPasswordAndReplacesIt()
    {
        using var w = new Workspace();
        Assert.ThrowsAny<Exception>(() => w.Security.ChangePassword("mauvais", "Nouveau5678"));
        w.Security.ChangePassword("Test1234", "Nouveau5678");
        w.Security.Logout();
        Assert.False(w.Security.Login("admin", "Test1234"));
        Assert.True(w.Security.Login("admin", "Nouveau5678"));
    }
}
