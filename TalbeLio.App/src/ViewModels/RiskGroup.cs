/*
 * A collection of rule rows that share one risk level. It exposes a label and description looked
 * up under the risk's wire name, plus a total over its items.
 */
namespace TalbeLio.App.ViewModels;

using System.Collections.ObjectModel;
using System.Linq;
using TalbeLio.App.Services;
using TalbeLio.Core.Model;
using TalbeLio.Core.Rules;

public sealed class RiskGroup(Risk risk, IEnumerable<RuleItemViewModel> items) : ObservableCollection<RuleItemViewModel>(items)
{
    public Risk Risk { get; } = risk;
    public string RiskWire => Risk.ToWire();
    public string Label => L.Get("app.risk." + Risk.ToWire() + ".label");
    public string Description => L.Get("app.risk." + Risk.ToWire() + ".description");
    /// <summary>
    /// This is recomputed on each read, summing finding counts and Bytes over the current members.
    /// </summary>
    public string TotalText => L.Format("winapp.scan.found", ("count", this.Sum(i => i.Findings.Count)), ("size", L.Bytes(this.Sum(i => i.Bytes))));
}
