namespace CytaNia.Engine.Stt;

/// <summary>
/// Pending recognition work: finals first and in speech order, then the checkpoint, then only the
/// newest preview. Not thread-safe; the engine calls it under its state gate.
/// </summary>
public sealed class DecodeJobQueue
{
    private readonly Queue<DecodeJob> _finals = new();
    private DecodeJob? _checkpoint;
    private DecodeJob? _preview;

    public int Count => _finals.Count + (_checkpoint is null ? 0 : 1) + (_preview is null ? 0 : 1);

    /// <summary>A new preview replaces a queued one; older audio is not worth decoding.</summary>
    public void Enqueue(DecodeJob job)
    {
        switch (job.Kind)
        {
            case DecodeJobKind.Final:
                _finals.Enqueue(job);
                break;
            case DecodeJobKind.Checkpoint:
                _checkpoint = job;
                break;
            default:
                _preview = job;
                break;
        }
    }

    public bool TryDequeue(out DecodeJob? job)
    {
        if (_finals.TryDequeue(out job))
        {
            return true;
        }
        job = _checkpoint ?? _preview;
        if (job is null)
        {
            return false;
        }
        if (ReferenceEquals(job, _checkpoint))
        {
            _checkpoint = null;
        }
        else
        {
            _preview = null;
        }
        return true;
    }

    /// <summary>Drops checkpoint and preview jobs; queued finals stay in order.</summary>
    public void DropNonFinal()
    {
        _checkpoint = null;
        _preview = null;
    }

    public void Clear()
    {
        _finals.Clear();
        DropNonFinal();
    }
}
