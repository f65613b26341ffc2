using Xunit;

namespace Almefen.Tests;

public class StartupTests
{
    [Fact]
    public void FreshWorkspaceMigratesCreatesCompanyAndLogsIn()
    {
        using var workspace = new Workspace();
        Assert.Equal("admin", workspace.Security.Current.Username);
    }
}
