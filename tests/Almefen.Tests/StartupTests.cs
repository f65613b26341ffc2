/*
 * Covers first start and the migrator's refusals. A fresh workspace is signed in as admin, and a
 * second Initialize reports version 1. Company setup happens only once, and a signed-out user
 * cannot save. The theory writes three foreign or altered databases and expects each to fail with
 * its own message while the file bytes stay the same.
 */
using System;
using System.IO;
using Almefen.Application.Contracts;
using Almefen.Infrastructure.Files;
using Almefen.Infrastructure.Repositories;
using Almefen.Infrastructure.Logging;
using Almefen.Infrastructure.SQLite;
using Almefen.Infrastructure.SQLite.Migrations;
using Xunit;

namespace Almefen.Tests;

public class StartupTests
{
    [Fact]
    public void FreshWorkspaceMigratesCreatesCompanyAndLogsIn()
    {
        using var workspace = new Workspace();
        Assert.Equal("admin", workspace.Security.Current.Username);
        // On the database the workspace has already migrated, Initialize is expected to return 1.
        Assert.Equal(1, new DatabaseMigrator(workspace.Sqlite, workspace.Paths, workspace.Logger).Initialize("1.0.0"));
    }

    [Fact]
    public void FirstRunCreatesTheCompanyThroughTheSecuredRepositoryOnceOnly()
    {
        using var workspace = new Workspace(login: false);
        var company = workspace.Secured<ICompanyRepository>(new CompanyRepository(workspace.Sqlite, workspace.Paths));
        // The workspace has already run setup, so a second Initialize fails with CompanyConflict
        // even while signed out.
        Assert.Equal("CompanyConflict", Assert.ThrowsAny<Exception>(() => company.Initialize(Workspace.Setup)).Message);
        Assert.Equal("SecurityDenied", Assert.Throws<UnauthorizedAccessException>(() => company.Save(company.Get())).Message);
        Assert.True(workspace.Security.Login("admin", "Test1234"));
    }

    /// <summary>
    /// The three cases are a table with no migration history, a history at version 2, and version 1
    /// with a checksum the migrator does not accept.
    /// </summary>
    [Theory]
    [InlineData("CREATE TABLE Customers(Id INTEGER);", "not a recognized Almefen schema")]
    [InlineData("CREATE TABLE SchemaMigration(Version INTEGER, Checksum TEXT); INSERT INTO SchemaMigration VALUES(2, 'x');", "newer Almefen version")]
    [InlineData("CREATE TABLE SchemaMigration(Version INTEGER, Checksum TEXT); INSERT INTO SchemaMigration VALUES(1, 'x');", "history has changed")]
    public void MigratorRefusesADatabaseItDidNotWriteAndLeavesItUnchanged(string sql, string message)
    {
        string root = Path.Combine(Path.GetTempPath(), "Almefen-Test-" + Guid.NewGuid().ToString("N"));
        try
        {
            var paths = new ApplicationPaths(root, "default");
            var sqlite = new SqliteConnectionFactory(paths);
            Directory.CreateDirectory(paths.DataDirectory);
            // The raw SQL is written straight into the database file, with no migrator involved.
            using (var c = sqlite.Open(false, true))
            using (var cmd = SqliteCommands.Create(c, sql)) cmd.ExecuteNonQuery();
            // The bytes are captured so the test can prove that the refusal leaves the file
            // unchanged.
            byte[] before = File.ReadAllBytes(sqlite.DatabasePath);
            var migrator = new DatabaseMigrator(sqlite, paths, new FileAppLogger(paths.LogsDirectory));
            Assert.Contains(message, Assert.ThrowsAny<Exception>(() => migrator.Initialize("1.0.0")).Message);
            Assert.Equal(before, File.ReadAllBytes(sqlite.DatabasePath));
        }
        finally { try { Directory.Delete(root, true); } catch (IOException) { } }
    }
}
