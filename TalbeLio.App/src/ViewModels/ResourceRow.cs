/*
 * Immutable row holding a resource's name, its value and an automation name.
 */
namespace TalbeLio.App.ViewModels;

public sealed record ResourceRow(string Name, string Value, string AutomationName);
