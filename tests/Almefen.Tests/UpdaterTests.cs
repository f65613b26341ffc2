/*
 * Runs the updater's entry point in-process through reflection and checks its exit codes. It also
 * calls UpdateInstaller.Extract directly on small zip packages built during the test. Each
 * filesystem test works in its own GUID-named temp directory, which a finally block deletes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Almefen.Licensing.Updates;
using Xunit;

namespace Almefen.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Loads Almefen.Updater.exe from the test output directory and invokes its non-public static
    /// Main with all arguments passed as one string array; the result is cast to int, so Main must
    /// return an int.
    /// </summary>
    static int Run(params string[] args)
    {
        var main = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Almefen.Updater.exe"))
            .GetType("Almefen.Updater.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        return (int)main.Invoke(null, new object[] { args });
    }

    [Fact]
    public void VersionSucceedsAndBadArgumentsOrAnUnverifiablePackageFailWithCodeTwo()
    {
        // Console output is redirected so the version banner can be checked, and the original
        // writer is restored in finally even if Run throws.
        var output = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { Assert.Equal(0, Run("--version")); }
        finally { Console.SetOut(output); }
        Assert.StartsWith("Almefen.Updater ", writer.ToString());
        // A bad argument list for --install must give exit code 2, the same code the unverifiable
        // package below produces.
        Assert.Equal(2, Run("--install", "a"));

        string root = Path.Combine(Path.GetTempPath(), "Almefen-Test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "install"));
        try
        {
            // An empty JSON manifest beside the install folder, with no package written, cannot be
            // verified, so the updater must return 2 and leave update-error.txt in the root.
            File.WriteAllText(Path.Combine(root, "manifest.json"), "{}");
            Assert.Equal(2, Run("--install", Path.Combine(root, "install"), Path.Combine(root, "data"), Path.Combine(root, "package"), "0", "0"));
            Assert.True(File.Exists(Path.Combine(root, "update-error.txt")));
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Each case breaks one rule: the first entry climbs out of the stage folder, readme.txt leaves
    /// no Almefen.Desktop.exe in the archive, and the third has that program but a hash of 64 zeros
    /// instead of the real one.
    /// </summary>
    [Theory]
    [InlineData("../evil.dll", true)]
    [InlineData("readme.txt", true)]
    [InlineData("Almefen.Desktop.exe", false)]
    public void PackageWithAnEscapingEntryMissingProgramsOrAWrongHashIsRefusedBeforeWriting(string entry, bool signedHash)
    {
        string root = Path.Combine(Path.GetTempPath(), "Almefen-Test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            string zip = Path.Combine(root, "package.zip"), stage = Path.Combine(root, "stage");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write("x");
                using (var writer = new StreamWriter(archive.CreateEntry("Almefen.Updater.exe").Open())) writer.Write("x");
            }
            // Size always matches the real zip, so only the intended fault can cause the refusal.
            var manifest = new UpdateManifest { Version = "1.0.1", Size = new FileInfo(zip).Length, Sha256 = signedHash ? UpdateContract.Hash(zip) : new string('0', 64) };
            Assert.Equal("UpdateInvalid", Assert.Throws<InvalidDataException>(() => UpdateInstaller.Extract(zip, stage, manifest)).Message);
            // Neither the stage folder nor an escaped file may exist afterwards, which shows the
            // package is rejected before anything is extracted.
            Assert.False(Directory.Exists(stage));
            Assert.False(File.Exists(Path.Combine(root, "evil.dll")));
        }
        finally { Directory.Delete(root, true); }
    }
}
