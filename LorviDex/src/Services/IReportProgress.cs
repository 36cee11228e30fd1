/*
 * Contract for any type that notifies subscribers of progress through ProgressEventArgs events.
 */
namespace LorviDex.Services;

public interface IReportProgress
{
    event EventHandler<ProgressEventArgs>? ProgressChanged;
}
