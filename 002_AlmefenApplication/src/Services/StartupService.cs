/*
 * Prepares the workspace at startup: Initialize rejects a blank version, creates the application
 * directories and logs the version and workspace. Only when a database initializer was supplied
 * does it also initialize the schema and log the value returned. Directories are ensured before
 * the database step.
 */
using System;
using Almefen.Application.Contracts;
namespace Almefen.Application.Services
{
/// <summary>Prepares local application boundaries before UI actions run.</summary>
public sealed class StartupService
{
private readonly IApplicationPaths paths;
private readonly IAppLogger logger;
private readonly IDatabaseInitializer? database;

public StartupService(IApplicationPaths paths, IAppLogger logger, IDatabaseInitializer? database = null)
{
this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
this.database = database;
}

public void Initialize(string version)
{
if (string.IsNullOrWhiteSpace(version)) throw new ArgumentException("A version is required.", nameof(version));
paths.EnsureDirectories();
logger.Information($"Almefen {version} — local startup; workspace: {paths.WorkspaceDirectory}");
if (database is not null) logger.Information($"SQLite schema ready: {database.Initialize(version)}");
}
}
}
