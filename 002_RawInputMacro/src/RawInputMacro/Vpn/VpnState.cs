/*
 * Declares the VPN pipeline's shared data types: an exception for failed WireGuard operations, an
 * immutable result of one switch pass, a request naming the server pool plus an optional budget
 * and labels, and a timestamped log entry with a tone. Being records, they compare by value.
 */
using System;
using System.Collections.Generic;

namespace RawInputMacro.Vpn;

/// <summary>
/// Thrown when a WireGuard operation fails.
/// </summary>
public sealed class WireGuardException : Exception
{
  /// <summary>
  /// Carries only a message, with no inner exception.
  /// </summary>
  public WireGuardException(string message) : base(message) { }
}

/// <summary>
/// Outcome of one switch pass through the VPN pipeline.
/// </summary>
public sealed record VpnSwitchResult(
  bool Changed,
  string? Code,
  string? Reason,
  string? IpBefore,
  string? IpAfter,
  string? Server,
  int Attempts)
{
  /// <summary>True when the pass ended without a result code.</summary>
  public bool Cancelled => Code == null;
}

/// <summary>
/// Switch request: the server pool to walk plus an optional time budget.
/// </summary>
public sealed record VpnRequest(
  IReadOnlyList<VpnServer> Pool,
  TimeSpan? Budget = null,
  string? Origin = null,
  string? PoolLabel = null) {}

/// <summary>
/// One entry of the event log shown in the VPN tab.
/// </summary>
public sealed record VpnLogEntry(DateTimeOffset Time, string Message, VpnTone Tone) {}

/// <summary>
/// How a log entry reads: plain information, an action taken, a success, a warning or an error.
/// The VPN tab colours each entry by it.
/// </summary>
public enum VpnTone
{
  Info,
  Action,
  Success,
  Warning,
  Error,
}
