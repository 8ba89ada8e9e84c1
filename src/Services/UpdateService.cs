using System.Net.Http;
using System.Text.Json;
using StalkerLauncher.Models;

namespace StalkerLauncher.Services;

/// <summary>
/// Site is zero, so default(MirrorSource) is Site.
/// </summary>
public enum MirrorSource
{
    Site,
    Saved,
    BuiltIn,
}

public enum MoveOutcome
{
    InPlace,
    Moved,
    GameRunning,
    NoSpace,
    NotWritable,
    Failed
}
