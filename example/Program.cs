// 示例：在替身宿主中启动操作治理插件，打印当前操作模式、控制权，以及命令行所列每个命令的门禁结果。
// 配置目录为当前目录下的 config/，config/Machine/OperationGovernance.json 决定启动时的操作模式。
using Plugin.Platform.OperationGovernance;
using SDM.Equipment.Operation;
using SDM.Host;

var host = new StandInHost(Path.Combine(Environment.CurrentDirectory, "config"), "operator", []);
await host.StartAsync(new OperationGovernanceModule());

var gate = host.Resolve<IOperationGate>();
Console.WriteLine($"操作模式：{gate.CurrentMode}");
Console.WriteLine($"控制权：{gate.Authority.Mode}（{gate.Authority.Owner}）");
foreach (string name in args)
{
    // Matching ignores case, but a name that matches no OperationCommand makes Enum.Parse throw,
    // so StopAsync is not reached.
    OperationDecision decision = gate.CanExecute(Enum.Parse<OperationCommand>(name, ignoreCase: true));
    Console.WriteLine($"{name}：{(decision.Allowed ? "允许" : "拒绝")} {decision.ReasonCode} {decision.Message}");
}

await host.StopAsync();
