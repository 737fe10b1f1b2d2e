/*
 * Names a scan row's state: waiting, checking or done.
 */
namespace TalbeLio.App.ViewModels;

public enum ScanRowState
{
    Waiting,
    Checking,
    Done,
}
