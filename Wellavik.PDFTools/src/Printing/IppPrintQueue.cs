/*
 * Keeps print jobs in memory, keyed by number and in creation order, and moves each job through
 * its states under one lock. Create starts a job as Pending. MarkProcessing, Complete and Abort
 * carry it from Pending to Processing and then to Completed or Aborted. Cancel, Hold, Release and
 * Restart handle the side paths. Each transition first checks the current state and does nothing,
 * or reports failure, when the job is missing or in the wrong state.
 */
using System.Collections.Generic;
using System.Linq;

namespace Wellavik.PDFTools.Printing;

/// <summary>
/// Thread-sichere Job-Schlange eines IPP-Druckdienstes.
/// </summary>
public sealed class IppPrintQueue
{
    /// <summary>
    /// Guards both collections and the counter; every public method holds it for its whole body, so
    /// a state check and its change cannot interleave with another caller's.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<int, IppJob> _jobs = [];
    /// <summary>
    /// Job numbers in creation order; Create and Purge change it together with _jobs, so every
    /// entry here has a match there.
    /// </summary>
    private readonly List<int> _order = [];
    /// <summary>
    /// Last number handed out; it is pre-incremented, so the first job gets 1. Purge does not reset
    /// it, so numbers are not reused after a purge.
    /// </summary>
    private int _nextJobId;

    /// <summary>Legt einen neuen Druckauftrag im Zustand <see cref="IppJobState.Pending"/> an.</summary>
    public IppJob Create(IppJobOptions options, string jobName, string documentFormat,
        string? remoteAddress = null, string? requestingUserName = null)
    {
        lock (_lock)
        {
            IppJob job = new(++_nextJobId, jobName, options, documentFormat,
                remoteAddress, requestingUserName);
            _jobs[job.JobId] = job;
            _order.Add(job.JobId);
            return job;
        }
    }

    /// <summary>Markiert den Job als gerade vom Drucker verarbeitet (<c>Pending</c> → <c>Processing</c>).</summary>
    public bool MarkProcessing(int jobId)
    {
        lock (_lock)
        {
            // Only Pending jobs qualify; a second call for the same job returns false, which lets
            // callers detect that another request already started it.
            if (_jobs.TryGetValue(jobId, out IppJob? job) && job.State == IppJobState.Pending)
            {
                job.State = IppJobState.Processing;
                return true;
            }
            return false;
        }
    }

    /// <summary>Schließt den Job erfolgreich ab, das gesendete Dokument liegt bereit.</summary>
    public bool Complete(int jobId, System.ReadOnlyMemory<byte> document)
    {
        lock (_lock)
        {
            // Requires Processing, so a job must pass MarkProcessing first; otherwise the document
            // is not stored and false is returned.
            if (!_jobs.TryGetValue(jobId, out IppJob? job) || job.State != IppJobState.Processing)
            {
                return false;
            }
            job.Document = document;
            job.State = IppJobState.Completed;
            return true;
        }
    }

    /// <summary>Beendet den Job mit einem Fehler (<seealso cref="IppJobState.Aborted"/>).</summary>
    public void Abort(int jobId)
    {
        lock (_lock)
        {
            // Only Processing jobs are aborted; a Pending job has to go through MarkProcessing
            // first, as the Close-Job handling does.
            if (_jobs.TryGetValue(jobId, out IppJob? job) && job.State == IppJobState.Processing)
            {
                job.State = IppJobState.Aborted;
            }
        }
    }

    /// <summary>Sucht einen Druckauftrag anhand seiner Nummer.</summary>
    public IppJob? Find(int jobId)
    {
        lock (_lock)
        {
            return _jobs.GetValueOrDefault(jobId);
        }
    }

    /// <summary>Alle bekannten Druckaufträge in Anlage-Reihenfolge.</summary>
    public IReadOnlyList<IppJob> List()
    {
        lock (_lock)
        {
            List<IppJob> ordered = [];
            // Indexing cannot miss because _order and _jobs hold the same ids; the copy is taken
            // under the lock, so callers can iterate while the queue changes, though the job
            // objects themselves are shared.
            ordered.AddRange(_order.Select(id => _jobs[id]));
            return ordered.AsReadOnly();
        }
    }

    /// <summary>Bricht einen wartenden oder laufenden Druckauftrag ab.</summary>
    public IppCancelResult Cancel(int jobId)
    {
        lock (_lock)
        {
            if (!_jobs.TryGetValue(jobId, out IppJob? job))
            {
                return IppCancelResult.NotFound;
            }
            // Completed, Aborted and already Canceled jobs are reported as AlreadyDone and keep
            // their state.
            if (job.State is not (IppJobState.Pending or IppJobState.Processing or IppJobState.Held))
            {
                return IppCancelResult.AlreadyDone;
            }
            job.State = IppJobState.Canceled;
            return IppCancelResult.Canceled;
        }
    }

    /// <summary>Hält einen wartenden Druckauftrag an.</summary>
    public IppJobTransitionResult Hold(int jobId)
    {
        lock (_lock)
        {
            if (!_jobs.TryGetValue(jobId, out IppJob? job))
            {
                return IppJobTransitionResult.NotFound;
            }
            if (job.State != IppJobState.Pending)
            {
                return IppJobTransitionResult.NotPossible;
            }
            job.State = IppJobState.Held;
            return IppJobTransitionResult.Applied;
        }
    }

    /// <summary>Gibt einen angehaltenen Druckauftrag wieder frei.</summary>
    public IppJobTransitionResult Release(int jobId)
    {
        lock (_lock)
        {
            if (!_jobs.TryGetValue(jobId, out IppJob? job))
            {
                return IppJobTransitionResult.NotFound;
            }
            if (job.State != IppJobState.Held)
            {
                return IppJobTransitionResult.NotPossible;
            }
            job.State = IppJobState.Pending;
            return IppJobTransitionResult.Applied;
        }
    }

    /// <summary>Reiht einen abgeschlossenen Druckauftrag erneut ein.</summary>
    public IppJobTransitionResult Restart(int jobId)
    {
        lock (_lock)
        {
            if (!_jobs.TryGetValue(jobId, out IppJob? job))
            {
                return IppJobTransitionResult.NotFound;
            }
            if (job.State != IppJobState.Completed)
            {
                return IppJobTransitionResult.NotPossible;
            }
            job.State = IppJobState.Pending;
            // Drops the stored output, so a restarted job carries no document until it is
            // completed again.
            job.Document = System.ReadOnlyMemory<byte>.Empty;
            return IppJobTransitionResult.Applied;
        }
    }

    /// <summary>Verwirft alle bekannten Druckaufträge (<c>Purge-Jobs</c>).</summary>
    public void Purge()
    {
        lock (_lock)
        {
            _jobs.Clear();
            _order.Clear();
        }
    }
}
