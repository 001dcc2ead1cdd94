using System.IO;
using Plugin.Platform.OperationGovernance;
using SDM.Host;

namespace Plugin.Platform.OperationGovernance.Tests;

/// <summary>以替身宿主加载真实的 OperationGovernanceModule。</summary>
internal static class TestHost
{
    public static async Task<StandInHost> StartAsync(
        string[]? roles = null, string? mode = null, Action<MachineStandIn>? machine = null, TextWriter? output = null)
    {
        string root = Directory.CreateTempSubdirectory("og-tests-").FullName;
        if (mode is not null)
        {
            Directory.CreateDirectory(Path.Combine(root, "Machine"));
            // With $$, single braces are literal; mode "Turbo" writes {"OperationMode":"Turbo"}.
            File.WriteAllText(Path.Combine(root, "Machine", "OperationGovernance.json"), $$"""{"OperationMode":"{{mode}}"}""");
        }

        var host = new StandInHost(root, "tester", roles ?? [], output ?? TextWriter.Null);
        // Runs before StartAsync so the module sees the adjusted machine.
        machine?.Invoke(host.Machine);
        await host.StartAsync(new OperationGovernanceModule());
        return host;
    }
}
