using CytaNia.Core.Settings;

namespace CytaNia.App.Services;

/// <summary>What, if anything, must happen before the chosen model tier can run dictation:
/// a present, valid file plans nothing; an absent one plans the fetch.</summary>
/// <param name="Tier">The tier the readiness applies to.</param>
/// <param name="NeedsDownload">True when no valid model file is present and a confirmed fetch is needed.</param>
/// <param name="DownloadBytes">The artifact's size when fetching, else 0 — drives the confirmation's disclosure.</param>
/// <param name="ModelPath">Where the tier's model file is (or will be) on disk.</param>
public sealed record ReadinessPlan(ModelTier Tier, bool NeedsDownload, long DownloadBytes, string ModelPath);
