/*
 * Builds a disposable test workspace in a unique temp folder. It wires paths, logger, SQLite
 * factory and security service in dependency order, migrates the database, creates a company with
 * an admin user and, by default, logs that user in. Tests call Secured to wrap repositories with
 * the same security and feature checks, and Dispose removes the folder.
 */
using System;
using System.IO;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Application.Services;
using Almefen.Infrastructure.Files;
using Almefen.Infrastructure.Logging;
using Almefen.Infrastructure.Repositories;
using Almefen.Infrastructure.Security;
using Almefen.Infrastructure.SQLite;
using Almefen.Infrastructure.SQLite.Migrations;
using Almefen.Licensing.Entitlements;

namespace Almefen.Tests;

/// <summary>A fresh workspace joined as AppComposition joins it, on the Free licence state.</summary>
public sealed class Workspace : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps tests running side by side from sharing database or log files.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "Almefen-Test-" + Guid.NewGuid().ToString("N"));
    public ApplicationPaths Paths { get; }
    public FileAppLogger Logger { get; }
    public IFeatureService Features { get; } = new LicenseEntitlements(LicenseState.Free);
    public SqliteConnectionFactory Sqlite { get; }
    public SecurityService Security { get; }

    public Workspace(bool login = true)
    {
        Paths = new ApplicationPaths(Root, "default");
        Logger = new FileAppLogger(Paths.LogsDirectory);
        Sqlite = new SqliteConnectionFactory(Paths);
        Security = new SecurityService(Sqlite, Features);
        // The audit callbacks read Security each time they are called, so later writes are stamped
        // with whoever is logged in at that moment.
        Sqlite.AuditUser = () => Security.ActorId;
        Sqlite.AuditActor = () => Security.ActorName;
        // The database is created and migrated before the company setup writes into it.
        new StartupService(Paths, Logger, new DatabaseMigrator(Sqlite, Paths, Logger)).Initialize("1.0.0");
        Secured<ICompanyRepository>(new CompanyRepository(Sqlite, Paths)).Initialize(Setup);
        // Passing false leaves the workspace logged out, and a failed login throws so a test
        // cannot silently run unauthenticated.
        if (login && !Security.Login("admin", "Test1234")) throw new InvalidOperationException("login failed");
    }

    /// <summary>
    /// Returns a new object on every access, so a test can alter its copy freely; its password is
    /// the one the constructor logs in with.
    /// </summary>
    public static InitialCompanySetup Setup => new InitialCompanySetup
    {
        Company = new() { LegalName = "Société TEST", Currency = "DZD", CurrencyDecimals = 2,
            TimeZoneId = "Africa/Algiers", ActivityProfile = "general", TaxEnabled = true, DefaultTaxRate = 19m },
        Username = "admin", DisplayName = "Admin TEST", Password = "Test1234"
    };

    public T Secured<T>(T repository) where T : class => SecuredRepository<T>.Wrap(repository, Security, Features);

    public void Dispose()
    {
        // IOException is swallowed, so a file still held open leaves the folder behind instead of
        // failing the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
