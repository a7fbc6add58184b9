using CytaNia.Core.Settings;

namespace CytaNia.App.Services.Models
{
    /// <summary>A model selection stamped with the revision at which it was made.</summary>
    internal readonly record struct ModelActivationRequest(ModelTier Tier, long Revision);

    /// <summary>
    /// Tracks the most recently selected model tier so stale activations can be ignored.
    /// </summary>
    internal sealed class ModelActivationRequestTracker
    {
        private readonly object _gate = new();
        private ModelTier? _currentTier;
        private long _revision;

        /// <summary>
        /// The revision changes only when the tier changes. Repeating the same tier keeps earlier
        /// requests current. Going A, B, then A yields a new revision, so the first A request goes
        /// stale.
        /// </summary>
        public ModelActivationRequest Begin(ModelTier tier)
        {
            lock (_gate)
            {
                if (_currentTier != tier)
                {
                    _currentTier = tier;
                    _revision++;
                }

                return new ModelActivationRequest(tier, _revision);
            }
        }

        public bool IsCurrent(ModelActivationRequest request)
        {
            lock (_gate)
            {
                return _currentTier == request.Tier && _revision == request.Revision;
            }
        }
    }
}
