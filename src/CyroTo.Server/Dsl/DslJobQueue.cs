using System.Collections.Concurrent;

namespace CyroTo.Server.Dsl;

public enum JobState { Running, Done, Failed, Canceled }

public enum JournalLevel { Info, Success, Warning, Error }

/// <summary>A background DSL job: its state and, once done, its bytes or its error.</summary>
public sealed class DslJob(int id)
{
    public int Id { get; } = id;
    public JobState State { get; internal set; } = JobState.Running;
    public byte[]? Result { get; internal set; }
    public string? Error { get; internal set; }
}

/// <summary>Runs long DSL commands (READALL) in the background; <c>JOB N</c> asks for their state.</summary>
public sealed class DslJobQueue
{
    private readonly ConcurrentDictionary<int, DslJob> _jobs = new();
    /// <summary>
    /// Incremented before use, so the first job id is 1.
    /// </summary>
    private int _lastId;

    public DslJob Start(Func<CancellationToken, Task<byte[]>> work, CancellationToken ct)
    {
        var job = new DslJob(Interlocked.Increment(ref _lastId));
        // Registered before the work starts, so JOB N finds the job right after READALL answers.
        _jobs[job.Id] = job;
        _ = Task.Run(async () =>
        {
            try
            {
                job.Result = await work(ct);
                job.State = JobState.Done;
            }
            catch (OperationCanceledException)
            {
                // Cancellation, from the token or from inside the work, leaves Error null.
                job.State = JobState.Canceled;
            }
            catch (Exception ex)
            {
                // Error is set before State, so a Failed job already has its message.
                job.Error = ex.Message;
                job.State = JobState.Failed;
            }
        }, CancellationToken.None);
        return job;
    }

    public DslJob? Find(int id) => _jobs.GetValueOrDefault(id);
}
