/*
 * Holds one operation mode setting, tagged with the "OperationGovernance" config path and
 * defaulting to "Production".
 */
using System.ComponentModel;
using SDM.Core.Cfg;

namespace Plugin.Platform.OperationGovernance.Cfg;

[CfgPath("OperationGovernance")]
public sealed class OperationGovernanceOptions
{
    /// <summary>
    /// Browsable(false) keeps this property out of property-grid editors.
    /// </summary>
    [Browsable(false)]
    public string OperationMode { get; set; } = "Production";
}
