/*
 * Describes a tier's model: file name, approximate size in bytes, display name and tagline.
 */
using CytaNia.Core.Settings;

namespace CytaNia.Core.Models;

public sealed record ModelInfo(ModelTier Tier, string FileName, long ApproxBytes, string DisplayName, string Tagline);
