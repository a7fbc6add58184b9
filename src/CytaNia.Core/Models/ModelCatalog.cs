/*
 * Lists three Whisper models, each with its tier, file name, display name and description; For
 * returns the entry for a given tier.
 */
using CytaNia.Core.Settings;

namespace CytaNia.Core.Models;

/// <summary>
/// The downloadable Whisper models, one per <see cref="ModelTier"/>; the tier → file map.
/// </summary>
public static class ModelCatalog
{
    public static IReadOnlyList<ModelInfo> All { get; } =
    [
        new(ModelTier.SmallEN, "ggml-small.en.bin", 488_000_000, "Small (English)", "Fast on any computer; fewer words right."),
        new(ModelTier.MediumEN, "ggml-medium.en.bin", 1_530_000_000, "Medium (English)", "Recommended: accurate English dictation."),
        new(ModelTier.LargeV3Turbo, "ggml-large-v3-turbo.bin", 1_620_000_000, "Large v3 Turbo (multilingual)", "Many languages; needs a strong computer."),
    ];

    /// <summary>
    /// First throws InvalidOperationException when no entry has the tier.
    /// </summary>
    public static ModelInfo For(ModelTier tier) => All.First(m => m.Tier == tier);
}
