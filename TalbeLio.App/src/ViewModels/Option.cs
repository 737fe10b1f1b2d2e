namespace TalbeLio.App.ViewModels;

/// <summary>A value/label pair for a ComboBox-style selector.</summary>
public sealed record Option(string Value, string Label);
