/*
 * Declares a scraper for one Machine, given through Setup. Start returns a CancellationTokenSource
 * and takes a callback of a bool and an int. RunScraper may take a starting NSR. Observers are
 * added and removed by a string id.
 */
using PSWData.Entity.Models;

namespace ZenneLia.Scrapers.Interfaces;

/// <summary>
/// The observer callback gets the scraper and the observer's id, and recoveredRecords may be null.
/// </summary>
public delegate void RecoverRecordsCallBack(IScraper scraper, string observerId, int? recoveredRecords);

public interface IScraper
{
    Guid UniqueId { get; }
    bool Started { get; }
    void Setup(Machine machine);
    CancellationTokenSource Start(bool? force, Action<bool, int> onRecoveryCallback);
    void Stop();
    Task RunScraper(bool skipSyncTimeout, int? initialNsr = null);
    bool IsRecoveringActive();
    void RefreshMachineInstance(Machine machine);
    CancellationTokenSource GetCancellationTokenSource();
    Machine GetMachine();
    void AttachObserver(string observerId, RecoverRecordsCallBack callback);
    void DetachObserver(string observerId);
    bool CanRestartAfterContinuesFailure();
}
