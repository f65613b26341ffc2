using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Almefen.Tests;

public class UpdaterTests
{
    static int Run(params string[] args)
    {
        var main = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Almefen.Updater.exe"))
            .GetType("Almefen.Updater.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        return (int)main.Invoke(null, new object[] { args });
    }

    [Fact]
    public void VersionSucceedsAndBadArgumentsOrAnUnverifiablePackageFailWithCodeTwo()
    {
        var output = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try { Assert.Equal(0, Run("--version")); }
        finally { Console.SetOut(output); }
        Assert.StartsWith("Almefen.Updater ", writer.ToString());
        Assert.Equal(2, Run("--install", "a"));

        string root = Path.Combine(Path.GetTempPath(), "Almefen-Test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "install"));
        try
        {
            File.WriteAllText(Path.Combine(root, "manifest.json"), "{}");
            Assert.Equal(2, Run("--install", Path.Combine(root, "install"), Path.Combine(root, "data"), Path.Combine(root, "package"), "0", "0"));
            Assert.True(File.Exists(Path.Combine(root, "update-error.txt")));
        }
        finally { Directory.Delete(root, true); }
    }
}
