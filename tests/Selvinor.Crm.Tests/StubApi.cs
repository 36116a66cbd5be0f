using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Selvinor.Crm.Tests;

/// <summary>Démarre la doublure de l'API (stubs/api) sur un port libre et l'arrête après les tests.</summary>
public sealed class StubApi : IAsyncLifetime
{
    private Process? _node;

    /// <summary>
    /// Handed to the server as ACCESS_TTL; it defaults to 900 and can only be changed in an object
    /// initializer.
    /// </summary>
    public int AccessTtlSeconds { get; init; } = 900;

    /// <summary>Racine de l'API, telle que l'application la passe à ApiClient (ApiBaseUrl + "/api/v1").</summary>
    public string ApiUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        // Climbs from the test output folder, one parent at a time, to the first folder holding
        // Selvinor.Crm.slnx, and treats that folder as the repository root.
        var racine = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(racine, "Selvinor.Crm.slnx"))) racine = Path.GetDirectoryName(racine)!;

        var info = new ProcessStartInfo("node", Path.Combine(racine, "stubs", "api", "server.js"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Port 0 lets the server pick any free port, which is why its URL has to be read from its
        // output.
        info.Environment["PORT"] = "0";
        info.Environment["ACCESS_TTL"] = AccessTtlSeconds.ToString();
        _node = Process.Start(info)!;

        var url = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _node.OutputDataReceived += (_, e) =>
        {
            if (e.Data is not null && Regex.Match(e.Data, @"http://\S+") is { Success: true } m) url.TrySetResult(m.Value);
        };
        _node.BeginOutputReadLine();
        // Standard error is drained too, even though nothing reads it, so the child cannot stall
        // on a full pipe.
        _node.BeginErrorReadLine();
        ApiUrl = await url.Task.WaitAsync(TimeSpan.FromSeconds(20)) + "/api/v1";
    }

    public Task DisposeAsync()
    {
        // Kills the whole process tree, so nothing started by node outlives the tests.
        _node?.Kill(entireProcessTree: true);
        _node?.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Every class marked [Collection("api")] receives this one shared StubApi instance.
/// </summary>
[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<StubApi>;
