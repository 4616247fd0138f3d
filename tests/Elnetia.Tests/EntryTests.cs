using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Runtime;

namespace elnetia.Tests;

public class EntryTests
{
    private static string SourceDir([CallerFilePath] string path = "") =>
        Path.Combine(Path.GetDirectoryName(path)!, "..", "..", "src");

    [Fact]
    public void EveryCommandTheViewerSendsIsACommandOfThePlugIn()
    {
        var commands = typeof(Entry).GetMethods()
            .Select(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName)
            .ToHashSet();
        var sent = Regex.Matches(File.ReadAllText(Path.Combine(SourceDir(), "Viewer.cs")),
            @"SendStringToExecute\(""(\w+)").Select(m => m.Groups[1].Value).ToList();

        Assert.NotEmpty(sent);
        Assert.All(sent, name => Assert.Contains(name, commands));
        Assert.Equal(typeof(Entry), typeof(Entry).Assembly.GetCustomAttribute<CommandClassAttribute>()!.Type);
    }
}
