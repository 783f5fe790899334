/*
 * Drives the OpenVPN client with the .ovpn profiles of Config-IP and tells the public IP from an
 * echo service. One tunnel runs at a time, as a child openvpn process that is up once it prints
 * "Initialization Sequence Completed"; closing it ends the process. Every server that carried a
 * tunnel rests for CooldownDuration before a new-IP request picks it again. Switches run one at a
 * time; tunnel failures are WireGuardException inside and end up in the log, never thrown to the
 * caller. Changed is raised on whatever thread changed the state.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;

namespace RawInputMacro.Vpn;

/// <summary>Switches VPN tunnels to change the machine's public IP.</summary>
public sealed class VpnEngine
{
  public static readonly TimeSpan MinCooldown = TimeSpan.FromMinutes(1);
  public static readonly TimeSpan MaxCooldown = TimeSpan.FromMinutes(1440);

  /// <summary>The OpenVPN client; MIMIC_OPENVPN points it elsewhere (the stand-in in stubs/).</summary>
  public static string OpenVpnPath => Environment.GetEnvironmentVariable("MIMIC_OPENVPN") is { Length: > 0 } path
    ? path : @"C:\Program Files\OpenVPN\bin\openvpn.exe";

  /// <summary>The service that answers with the caller's public IP; MIMIC_IP_ECHO points it elsewhere.</summary>
  public static string IpEchoUrl => Environment.GetEnvironmentVariable("MIMIC_IP_ECHO") is { Length: > 0 } url
    ? url : "https://api.ipify.org";

  const string TunnelUp = "Initialization Sequence Completed";
  const int LogLimit = 500;
  static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);
  static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(15) };

  readonly object gate = new();
  readonly SemaphoreSlim switching = new(1, 1);
  readonly Dictionary<string, DateTimeOffset> lastUsed = new(StringComparer.OrdinalIgnoreCase);
  readonly List<VpnLogEntry> log = [];
  Process? tunnel;
  VpnServer? active;
  TimeSpan cooldown = TimeSpan.FromMinutes(30);
  IReadOnlyList<VpnConfigProblem> skipped = [];

  public event EventHandler? Changed;

  public IReadOnlyList<VpnServer> Catalog { get; private set; } = [];
  public string? ActiveServer => active?.Name;
  public string? PublicIp { get; private set; }
  public bool IsBusy { get; private set; }
  public string? Activity { get; private set; }

  public TimeSpan CooldownDuration
  {
    get => cooldown;
    set => cooldown = value < MinCooldown ? MinCooldown : value > MaxCooldown ? MaxCooldown : value;
  }

  public IReadOnlyList<VpnLogEntry> LogEntries { get { lock (gate) return log.ToArray(); } }

  /// <summary>Reads the profiles of <paramref name="folder"/>; each skipped file is logged with its reason.</summary>
  public void Load(string folder)
  {
    var (servers, problems) = VpnCatalog.Load(folder);
    if (servers.SequenceEqual(Catalog) && problems.SequenceEqual(skipped)) return;
    Catalog = servers;
    skipped = problems;
    foreach (var problem in problems)
      Log($"{Path.GetFileName(problem.File)} skipped: {problem.Reason}", VpnTone.Warning);
    OnChanged();
  }

  public string LabelOf(string name)
    => Catalog.FirstOrDefault(server => Same(server.Name, name))?.Label
       ?? (active is { } current && Same(current.Name, name) ? current.Label : name);

  public TimeSpan Remaining(string name)
  {
    lock (gate)
    {
      if (!lastUsed.TryGetValue(name, out var used)) return TimeSpan.Zero;
      var left = used + cooldown - DateTimeOffset.Now;
      return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }
  }

  public int AvailableCount(IReadOnlyList<VpnServer> servers) => servers.Count(server => Remaining(server.Name) == TimeSpan.Zero);

  public void ResetCooldowns()
  {
    lock (gate) lastUsed.Clear();
    Log("Cooldowns reset: every location is available.", VpnTone.Action);
    OnChanged();
  }

  /// <summary>Why no tunnel can be opened on this machine, or null.</summary>
  public string? PlatformProblem()
    => File.Exists(OpenVpnPath) ? null : "OpenVPN was not found at " + OpenVpnPath;

  /// <summary>
  /// Connects to servers of the pool that are neither active nor cooling down, in order, until the
  /// public IP differs from the one before. A cancelled request returns a result without a code.
  /// </summary>
  public async Task<VpnSwitchResult> RequestNewIpAsync(VpnRequest request, CancellationToken token)
  {
    ArgumentNullException.ThrowIfNull(request);
    var pool = request.Pool;
    string? before = null, after = null, server = null;
    int attempts = 0;
    try
    {
      await switching.WaitAsync(token).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
      return new VpnSwitchResult(false, null, null, null, null, null, 0);
    }
    using var budget = new CancellationTokenSource();
    if (request.Budget is { } limit) budget.CancelAfter(limit);
    using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, budget.Token);
    try
    {
      SetBusy("Changing the IP…");
      Log(string.Join(" - ", new[] { request.Origin, request.PoolLabel }.Where(part => !string.IsNullOrEmpty(part)))
        + $": {pool.Count} servers", VpnTone.Action);
      if (PlatformProblem() is { } problem) return Failed("platform", problem);
      if (pool.Count == 0) return Failed("no-servers", "No VPN server in " + (request.PoolLabel ?? "the pool") + ".");
      var candidates = pool.Where(candidate => !Same(candidate.Name, ActiveServer) && Remaining(candidate.Name) == TimeSpan.Zero).ToList();
      if (candidates.Count == 0)
      {
        var next = pool.Where(candidate => !Same(candidate.Name, ActiveServer)).Select(candidate => Remaining(candidate.Name)).DefaultIfEmpty().Min();
        return Failed("cooldown", $"No server is available: all {pool.Count} are in use or cooling down"
          + (next > TimeSpan.Zero ? $", the next is free in {VpnText.Duration(next)}." : "."));
      }
      before = await QueryPublicIpAsync(linked.Token).ConfigureAwait(false);
      foreach (var candidate in candidates)
      {
        attempts++;
        server = candidate.Name;
        try
        {
          await OpenTunnelAsync(candidate, linked.Token).ConfigureAwait(false);
        }
        catch (WireGuardException ex)
        {
          Log($"{candidate.Name}: {ex.Message}", VpnTone.Error);
          continue;
        }
        after = await QueryPublicIpAsync(linked.Token).ConfigureAwait(false);
        if (after is not null && after != before)
        {
          Log($"New IP {after} via {candidate.Label} (was {before ?? "unknown"}).", VpnTone.Success);
          return new VpnSwitchResult(true, "changed", null, before, after, candidate.Name, attempts);
        }
        Log($"{candidate.Name}: the public IP did not change ({after ?? "unknown"}).", VpnTone.Warning);
      }
      return Failed("unchanged", $"The public IP did not change after {attempts} attempts.");
    }
    catch (OperationCanceledException) when (!token.IsCancellationRequested)
    {
      return Failed("budget", $"The time budget of {VpnText.Duration(request.Budget ?? TimeSpan.Zero)} ran out after {attempts} attempts.");
    }
    catch (OperationCanceledException)
    {
      Log("IP change cancelled.", VpnTone.Warning);
      return new VpnSwitchResult(false, null, null, before, after, server, attempts);
    }
    finally
    {
      SetBusy(null);
      switching.Release();
    }

    VpnSwitchResult Failed(string code, string reason)
    {
      Log(reason, code is "cooldown" or "no-servers" ? VpnTone.Warning : VpnTone.Error);
      return new VpnSwitchResult(false, code, reason, before, after, server, attempts);
    }
  }

  /// <summary>Opens a tunnel to one chosen server, cooldown or not; a failure is logged.</summary>
  public async Task ConnectToAsync(VpnServer server, CancellationToken token)
  {
    await switching.WaitAsync(token).ConfigureAwait(false);
    try
    {
      SetBusy("Connecting to " + server.Label + "…");
      if (PlatformProblem() is { } problem) throw new WireGuardException(problem);
      await OpenTunnelAsync(server, token).ConfigureAwait(false);
      var ip = await QueryPublicIpAsync(token).ConfigureAwait(false);
      Log($"Connected to {server.Label}, public IP {ip ?? "unknown"}.", VpnTone.Success);
    }
    catch (WireGuardException ex)
    {
      Log($"{server.Name}: {ex.Message}", VpnTone.Error);
    }
    finally
    {
      SetBusy(null);
      switching.Release();
    }
  }

  public async Task DisconnectAsync(CancellationToken token)
  {
    await switching.WaitAsync(token).ConfigureAwait(false);
    try
    {
      SetBusy("Disconnecting…");
      if (await Task.Run(CloseTunnel, token).ConfigureAwait(false)) Log("Disconnected.", VpnTone.Action);
      await QueryPublicIpAsync(token).ConfigureAwait(false);
    }
    finally
    {
      SetBusy(null);
      switching.Release();
    }
  }

  /// <summary>Asks the echo service for the public IP and shows it; null when it can't be read.</summary>
  public Task<string?> RefreshPublicIpAsync(CancellationToken token) => QueryPublicIpAsync(token);

  /// <summary>Called on exit: closes the tunnel when asked; false (exit refused) while a switch runs.</summary>
  public bool Shutdown(bool disconnect)
  {
    if (IsBusy) return false;
    if (disconnect && CloseTunnel()) Log("Disconnected on exit.", VpnTone.Action);
    return true;
  }

  async Task OpenTunnelAsync(VpnServer server, CancellationToken token)
  {
    await Task.Run(CloseTunnel, token).ConfigureAwait(false);
    SetBusy("Connecting to " + server.Label + "…");
    var up = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    string? lastLine = null;
    var process = new Process
    {
      EnableRaisingEvents = true,
      StartInfo = new ProcessStartInfo(OpenVpnPath, "--config \"" + server.File + "\"")
      {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        WorkingDirectory = Path.GetDirectoryName(server.File),
      },
    };
    process.OutputDataReceived += (_, e) =>
    {
      if (e.Data is null) up.TrySetResult(false);
      else if (e.Data.Contains(TunnelUp)) up.TrySetResult(true);
      else if (e.Data.Length > 0) lastLine = e.Data;
    };
    process.ErrorDataReceived += (_, e) => { if (e.Data is { Length: > 0 }) lastLine = e.Data; };
    process.Exited += (_, _) => OnTunnelExited(process);
    try
    {
      process.Start();
    }
    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
    {
      process.Dispose();
      throw new WireGuardException("OpenVPN could not start: " + ex.Message);
    }
    process.BeginOutputReadLine();
    process.BeginErrorReadLine();
    var done = await Task.WhenAny(up.Task, Task.Delay(ConnectTimeout, token)).ConfigureAwait(false);
    if (done != up.Task || !up.Task.Result)
    {
      // When OpenVPN ended by itself, its last error line may still be on its way.
      if (done == up.Task) process.WaitForExit();
      Stop(process);
      token.ThrowIfCancellationRequested();
      throw new WireGuardException(done != up.Task
        ? $"no tunnel after {ConnectTimeout.TotalSeconds:0} s."
        : "OpenVPN stopped: " + (lastLine ?? "no output") + ".");
    }
    lock (gate)
    {
      tunnel = process;
      active = server;
      lastUsed[server.Name] = DateTimeOffset.Now;
    }
    OnChanged();
  }

  /// <summary>Ends the tunnel process, if any; true when there was one.</summary>
  bool CloseTunnel()
  {
    Process? process;
    lock (gate)
    {
      process = tunnel;
      tunnel = null;
      active = null;
    }
    if (process is null) return false;
    Stop(process);
    OnChanged();
    return true;
  }

  static void Stop(Process process)
  {
    try
    {
      if (!process.HasExited)
      {
        process.Kill();
        process.WaitForExit(5000);
      }
    }
    catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
    process.Dispose();
  }

  void OnTunnelExited(Process process)
  {
    lock (gate)
    {
      if (tunnel != process) return;
      tunnel = null;
      active = null;
    }
    Log("The tunnel closed by itself.", VpnTone.Warning);
    OnChanged();
  }

  async Task<string?> QueryPublicIpAsync(CancellationToken token)
  {
    string? ip;
    try
    {
      using var response = await s_http.GetAsync(IpEchoUrl, token).ConfigureAwait(false);
      response.EnsureSuccessStatusCode();
      ip = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
    }
    catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !token.IsCancellationRequested)
    {
      Log("Could not read the public IP: " + ex.Message, VpnTone.Warning);
      ip = null;
    }
    PublicIp = ip;
    OnChanged();
    return ip;
  }

  void SetBusy(string? activity)
  {
    Activity = activity;
    IsBusy = activity is not null;
    OnChanged();
  }

  void Log(string message, VpnTone tone)
  {
    lock (gate)
    {
      log.Add(new VpnLogEntry(DateTimeOffset.Now, message, tone));
      if (log.Count > LogLimit) log.RemoveAt(0);
    }
    OnChanged();
  }

  void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

  static bool Same(string? left, string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
