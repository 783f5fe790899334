namespace RawInputMacro.Playback;

/// What one IP-check node saw: whether the public IP changed, the engine's result code and reason,
/// the IP before and after, the time waited, an error text when the switch could not run, the
/// server used, the attempts made and the label of the config folder. (Pure data container.)
public readonly record struct IpCheckReport(
    bool Success,
    string? Code,
    string? Reason,
    string? IpBefore,
    string? IpAfter,
    double WaitedMs,
    string? Error,
    string? Server,
    int Attempts,
    string? Folder);
