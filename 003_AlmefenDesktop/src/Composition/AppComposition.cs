/*
 * Builds and owns the desktop application's object graph: paths, logger, the workspace instance
 * lock, licensing, feature entitlements, one shared SQLite connection factory, the services built
 * on it, permission-wrapped repositories and the startup migrator. A smoke-test flag moves
 * everything into a fresh temporary directory. Entitlements are chosen before any service is built
 * because most services take Features in their constructors. Dispose releases only the instance
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Almefen.Application.Contracts;
using Almefen.Application.Services;
using Almefen.Infrastructure.Backup;
using Almefen.Infrastructure.Files;
using Almefen.Infrastructure.Import;
using Almefen.Infrastructure.Logging;
namespace Almefen.Desktop.Composition;

internal sealed class AppComposition : IDisposable
{
    public IApplicationPaths Paths { get; }

    public IAppLogger Logger { get; }

    public IFeatureService Features { get; }

    public Almefen.Licensing.LicenseService? License { get; }

    public string Version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.Revision > 0 ? 4 : 3);

    public IInterfacePreferencesStore InterfacePreferences { get; }

    public ICompanyRepository Company { get; }

    public ICatalogRepository Catalog { get; }

    public ICatalogImportReader CatalogImport { get; }

    public IPartnerRepository Partners { get; }

    public IStockRepository Stock { get; }

    public ISalesRepository Sales { get; }

    public IFinanceRepository Finance { get; }

    public IReportRepository Reports { get; }

    public ISecurityService Security { get; }

    public IBackupService Backup { get; }

    public IPrintingService Printing { get; }

    public IAgendaService Agenda { get; }

    public INotificationService Notifications { get; }

    public IAccountingService Accounting { get; }

    public IHumanResourcesService HumanResources { get; }
    public IOrganizationService Organization { get; }

    public StartupService Startup { get; }

    public WorkspaceInstanceLock InstanceLock { get; }

    public bool IsSmokeTest { get; }

    public AppComposition(bool smokeTest, bool lifetimeSmoke = false)
    {
        IsSmokeTest = smokeTest;
        // Each smoke run gets its own directory under the temp path, named from a new GUID without
        // dashes, so runs never share a database or lock.
        Paths = smokeTest
            ? new ApplicationPaths(
                Path.Combine(Path.GetTempPath(), "Almefen-Smoke-" + Guid.NewGuid().ToString("N")),
                "default")
            : ApplicationPaths.CreateDefault();
        Logger = new FileAppLogger(Paths.LogsDirectory);
        InterfacePreferences = new Almefen.Infrastructure.Settings.InterfacePreferencesStore(Paths, Logger);
        InstanceLock = new WorkspaceInstanceLock(Paths.WorkspaceDirectory);
        // When another process holds the workspace lock, License stays null and Features falls
        // back to expired entitlements below.
        if (InstanceLock.IsAcquired)
        {
            // The license file sits in the parent of the workspace directory, and signatures are
            // checked against keys listed in publisher-public-keys.json beside the executable.
            License = new Almefen.Licensing.LicenseService(Path.Combine(
                    Path.GetDirectoryName(Paths.WorkspaceDirectory), "default.license"),
                Almefen.Licensing.PublisherTrust.LoadDeploymentKeys(Path.Combine(
                    AppContext.BaseDirectory,
                    "publisher-public-keys.json")));
        }

        // Smoke tests may run from non-store builds; only grant lifetime free-data mode to an isolated smoke database.
        if (smokeTest && lifetimeSmoke && InstanceLock.IsAcquired)
        {
            // The 2048-bit key exists only in memory for this block, and its public half is the
            // only key the replacement license service trusts.
            using var smokeRsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            License = new Almefen.Licensing.LicenseService(
                Path.Combine(Paths.InstallationDirectory, "smoke-lifetime.license"),
                new Dictionary<string, RSAParameters> { ["TEST-only"] = smokeRsa.ExportParameters(false) });
            // NotBefore is set one minute in the past so the payload's start time has already
            // passed when it is imported.
            var smokePayload = new Almefen.Licensing.LicensePayload
            {
                Version = 1,
                LicenseId = "TEST-only",
                CustomerId = "TEST-only",
                InstallationId = License.InstallationId,
                Edition = "ProLifetime",
                NotBeforeUnixSeconds = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds(),
                ExpiresUnixSeconds = 0,
                GraceDays = 0
            };
            byte[] smokePayloadBytes;
            using (var stream = new MemoryStream())
            {
                // The bytes signed below are exactly these serialized bytes, and the same bytes go
                // Base64-encoded into the envelope, so verification hashes what was signed.
                new DataContractJsonSerializer(typeof(Almefen.Licensing.LicensePayload)).WriteObject(stream, smokePayload);
                smokePayloadBytes = stream.ToArray();
            }
            var smokeEnvelope = new Almefen.Licensing.SignedLicense
            {
                KeyId = "TEST-only",
                PayloadBase64 = Convert.ToBase64String(smokePayloadBytes),
                SignatureBase64 = Convert.ToBase64String(smokeRsa.SignData(smokePayloadBytes, CryptoConfig.MapNameToOID("SHA256")!))
            };
            // The envelope is sent to Import as JSON text through the service's normal import
            // path.
            License.Import(JsonConvert.SerializeObject(smokeEnvelope));
        }
        // A normal run or a lifetime smoke run uses the license service, or expired entitlements
        // when License is null; a plain smoke run always gets ProLifetime entitlements without any
        // license file.
        Features = !smokeTest || lifetimeSmoke ? License ?? (IFeatureService)new Almefen.Licensing.Entitlements.LicenseEntitlements(Almefen.Licensing.Entitlements.LicenseState.Expired) : new Almefen.Licensing.Entitlements.LicenseEntitlements(Almefen.Licensing.Entitlements.LicenseState.ProLifetime);
        // One connection factory is shared by every service and repository below.
        var sqlite = new Almefen.Infrastructure.SQLite.SqliteConnectionFactory(Paths);
        var security = new Almefen.Infrastructure.Security.SecurityService(sqlite, Features);
        Agenda = new Almefen.Infrastructure.Repositories.AgendaService(sqlite, security, Features);
        Notifications = new Almefen.Infrastructure.Repositories.NotificationService(sqlite, security, Agenda);
        var accountingService = new Almefen.Infrastructure.Repositories.AccountingService(sqlite, security, Features);
        Accounting = accountingService;
        // Human resources receives the concrete accounting instance, the same object exposed as
        // Accounting.
        HumanResources = new Almefen.Infrastructure.Repositories.HumanResourcesService(sqlite, security, Features, accountingService);
        Organization = new Almefen.Infrastructure.Repositories.OrganizationService(sqlite, security, Paths, Features);
        Security = security;
        Printing = Almefen.Infrastructure.Printing.PrintingService.Create(Paths.SettingsDirectory, security, Features);
        Backup = new BackupService(Paths, sqlite, Logger, Version, security) { Features = Features };
        // The audit delegates read the security service's current actor on each call, so later
        // sign-ins are picked up without rewiring.
        sqlite.AuditUser = () => security.ActorId;
        sqlite.AuditActor = () => security.ActorName;
        // Each repository is wrapped with the security service and Features, so callers reach it
        // through the SecuredRepository wrapper.
        Company = Almefen.Infrastructure.Security.SecuredRepository<ICompanyRepository>.Wrap(new Almefen.Infrastructure.Repositories.CompanyRepository(sqlite, Paths), security, Features);
        Catalog = Almefen.Infrastructure.Security.SecuredRepository<ICatalogRepository>.Wrap(new Almefen.Infrastructure.Repositories.CatalogRepository(sqlite, Paths), security, Features);
        CatalogImport = new CatalogImportReader();
        Partners = Almefen.Infrastructure.Security.SecuredRepository<IPartnerRepository>.Wrap(new Almefen.Infrastructure.Repositories.PartnerRepository(sqlite), security, Features);
        Stock = Almefen.Infrastructure.Security.SecuredRepository<IStockRepository>.Wrap(new Almefen.Infrastructure.Repositories.StockRepository(sqlite), security, Features);
        Sales = Almefen.Infrastructure.Security.SecuredRepository<ISalesRepository>.Wrap(new Almefen.Infrastructure.Repositories.SalesRepository(sqlite), security, Features);
        Finance = Almefen.Infrastructure.Security.SecuredRepository<IFinanceRepository>.Wrap(new Almefen.Infrastructure.Repositories.FinanceRepository(sqlite, Paths) { Features = Features }, security, Features);
        Reports = Almefen.Infrastructure.Security.SecuredRepository<IReportRepository>.Wrap(new Almefen.Infrastructure.Repositories.ReportRepository(sqlite), security, Features);
        // The startup service gets a migrator bound to the same connection factory and paths as
        // the repositories.
        Startup = new StartupService(
            Paths,
            Logger,
            new Almefen.Infrastructure.SQLite.Migrations.DatabaseMigrator(sqlite, Paths, Logger));
    }

    public void Dispose()
    {
        InstanceLock.Dispose();
    }
}
