/*
 * Lists four kinds of source an installed app entry can come from.
 */
namespace TalbeLio.Engine.Apps;

public enum InstalledAppSource { Machine, Machine32, User, Msix }
