namespace WelriNex.Games;

/// <summary>
/// One row from <c>store.steampowered.com/api/appdetails</c>, reduced to
/// the fields this project uses.
/// </summary>
public sealed record SteamAppDetails(
    int AppId,
    string Name,
    string HeaderImage,
    bool Windows,
    bool Mac,
    SystemRequirements? PcMinimum,
    SystemRequirements? PcRecommended,
    SystemRequirements? MacMinimum,
    SystemRequirements? MacRecommended);

/// <summary>
/// One set of requirements (minimum or recommended), with memory and
/// storage in <b>GB</b>.
///
/// <para>
/// <b>Every field is nullable by design.</b> Steam's <c>pc_requirements</c>
/// is free text written by whoever uploaded the build, so any given field
/// can be missing or unparseable. The UI must show what is there, show
/// <see cref="RawText"/> as a fallback, and flag the gaps as a warning —
/// it must never invent a default, because a wrong number is worse than
/// no number.
/// </para>
/// </summary>
public sealed record SystemRequirements(
    string RawText,
    string? Os,
    string? Processor,
    string? Graphics,
    double? MemoryGb,
    double? StorageGb,
    double? VramGb,
    string? DirectX);
