using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WorkItemMigrator.Tests;

// Runs the built WorkItemMigrator.exe under mono, as a user does, against the stand-in server on
// the port and PAT that src/App.config names, in a temporary working folder.
public class ImportTests
{
    /// <summary>
    /// Climbs four folders up from the test assembly's output folder to the folder holding src and
    /// stubs, so it relies on the usual bin/Debug/framework build depth.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string Mapping = File.ReadAllText(Path.Combine(Root, "src/mapping.csv"));

    private static (string Output, string ErrorLog, List<string> ServerLines) Import(string mapping, string pat = "local-pat")
    {
        // A new folder per call keeps one test's errors.log out of another. The migrator runs with
        // this folder as its working directory.
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "mapping.csv"), mapping);
        File.Copy(Path.Combine(Root, "src/data.xlsx"), Path.Combine(folder, "data.xlsx"));

        var serverLines = new List<string>();
        using var server = Mono(Path.Combine(Root, "stubs/bin/Debug/net48/AzureDevOpsStub.exe"), $"8089 {pat}", folder);
        var listening = new ManualResetEventSlim();
        // The first line the server prints is its Listening line, written after Start, so waiting
        // for it keeps the migrator from connecting before the port is open.
        server.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            // The handler runs on another thread, so the list is locked while it is written.
            lock (serverLines) serverLines.Add(e.Data);
            listening.Set();
        };
        server.BeginOutputReadLine();
        Assert.True(listening.Wait(TimeSpan.FromSeconds(30)), "the stand-in server did not start");

        using var program = Mono(Path.Combine(Root, "src/bin/Debug/net48/WorkItemMigrator.exe"), "", folder);
        // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
        string output = program.StandardOutput.ReadToEnd();
        Assert.True(program.WaitForExit(60000));
        // The server loops forever, so it is killed. The parameterless WaitForExit also waits for
        // the asynchronous output reader, so the last request lines are already in the list.
        server.Kill();
        server.WaitForExit();

        string errorLog = Path.Combine(folder, "errors.log");
        // Skip(1) drops the Listening line, leaving one line per request: the JSON item on
        // success, or the status and message on refusal.
        return (output, File.Exists(errorLog) ? File.ReadAllText(errorLog) : "", serverLines.Skip(1).ToList());
    }

    private static Process Mono(string exe, string arguments, string folder) =>
        Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {arguments}")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;

    [Fact]
    public void EveryRowOfEverySheetBecomesAWorkItem()
    {
        var (output, errorLog, serverLines) = Import(Mapping);

        // The second sheet has its own header row, with other column positions, and a row whose
        // ID cell is empty.
        Assert.Equal("Now processing ID: 1. Done.\nNow processing ID: 2. Done.\nNow processing ID: 3. Done.\nNow processing ID: . Done.\n", output);
        Assert.Equal("", errorLog);
        var fields = serverLines.Select(line => JObject.Parse(line)["fields"]!).ToList();
        Assert.Equal(4, fields.Count);
        Assert.Equal("Import the backlog", (string?)fields[0]["System.Title"]);
        // A line break is expected to become <br /> and angle brackets to be escaped, while the
        // ampersand stays as is.
        Assert.Equal("First line<br />Second line with &lt;b&gt; & more", (string?)fields[0]["System.Description"]);
        Assert.Equal("Check that a < b > c", (string?)fields[1]["System.Title"]);
        Assert.Equal("", (string?)fields[1]["System.Description"]);
        Assert.Equal("Second sheet item", (string?)fields[2]["System.Title"]);
        Assert.Equal("Plain description", (string?)fields[2]["System.Description"]);
        Assert.Equal("Item with no ID", (string?)fields[3]["System.Title"]);
        Assert.All(fields, f => Assert.Equal("Demo", (string?)f["System.TeamProject"]));
        Assert.All(fields, f => Assert.Equal("Task", (string?)f["System.WorkItemType"]));
    }

    [Fact]
    public void ARefusedRowIsLoggedAndTheImportGoesOn()
    {
        // The migrator sends the PAT from App.config, so a server started with another PAT refuses
        // every request with 401.
        var (output, errorLog, serverLines) = Import(Mapping, pat: "another-pat");

        Assert.Equal("Now processing ID: 1. Failed.\nNow processing ID: 2. Failed.\nNow processing ID: 3. Failed.\nNow processing ID: . Failed.\n", output);
        Assert.Equal(4, serverLines.Count(line => line.StartsWith("401 ")));
        // Only the first three IDs are checked, because the fourth row's ID cell is empty.
        foreach (string id in new[] { "1", "2", "3" })
            Assert.Contains($"Now processing ID: \n{id}\nError Details: \nUnauthorized: the personal access token is not valid.\n", errorLog);
    }

    [Fact]
    public void AColumnTheSheetLacksStopsTheImport()
    {
        // Adds a mapping row for a Priority column that data.xlsx lacks. The empty server list
        // shows the migrator checks the mapping before sending any request.
        var (output, errorLog, serverLines) = Import(Mapping + "Priority,Microsoft.VSTS.Common.Priority,,Text\n");

        Assert.Contains("The mapping is missing or incorrect for the excel field PRIORITY", output);
        Assert.Contains("The mapping is missing or incorrect for the excel field \nPRIORITY\n", errorLog);
        Assert.Empty(serverLines);
    }
}
