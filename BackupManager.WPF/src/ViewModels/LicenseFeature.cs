using System.Collections.Generic;

namespace BackupManager.WPF.ViewModels;

/// <summary>A single licensed feature and whether the current licence enables it.</summary>
public sealed record LicenseFeature(string Text, bool Enabled)
{
    public string Kind => Enabled ? "ok" : "none";
}

/// <summary>A titled group of licensed features.</summary>
public sealed record LicenseFeatureGroup(string Title, IReadOnlyList<LicenseFeature> Items);
