/*
 * Shows the state of the assigned VPN engine and lets the user act on it. Every refresh goes
 * through RefreshState: it writes the status and problem labels, enables or disables the buttons,
 * and repaints the server list and the log from the engine's current properties. The server and
 * log lists reuse their existing rows when nothing has changed. The buttons and the row context
 * menu all send their actions through RunActionAsync. That method re-checks the engine, the block
 * reason and the busy flag, then refreshes the panel once the action completes. OnLayout stacks
 * the controls from the top down and anchors the log to the bottom.
 */
using System.ComponentModel;
using System.Globalization;
using RawInputMacro.Vpn;
using UiStrings = Localization.UiStrings;

namespace App.Theming.Controls;

/// <summary>
/// The VPN tab: the active server and public IP, any platform or block problem, the server list
/// with each location's cooldown, and the connection log, with new-IP, disconnect and
/// cooldown-reset actions.
/// </summary>
sealed class VpnPanel : Panel, ISkinnable
{
    /// <summary>
    /// The log list shows at most this many of the newest entries; older ones are skipped when the
    /// list is rebuilt.
    /// </summary>
    const int LogLines = 150;

    /// <summary>
    /// This and renderedLogCount record what the log list last showed, so RepaintLog can skip a
    /// rebuild when the engine's log has not changed.
    /// </summary>
    VpnLogEntry? lastLogEntry;
    int renderedLogCount;

    readonly InfoLabel title = new()
    {
        Style = LabelStyle.Title,
        AutoSize = true,
        Text = UiStrings.VpnTitle()
    };
    readonly InfoLabel status = new() { AutoEllipsis = true };
    readonly InfoLabel problem = new() { AutoEllipsis = true };
    readonly ActionButton newIpButton = new()
    {
        State = ButtonState.Primary,
        Text = UiStrings.VpnNewIp()
    };
    readonly ActionButton disconnectButton = new()
    {
        Text = UiStrings.VpnDisconnect()
    };
    readonly ActionButton resetButton = new()
    {
        State = ButtonState.Secondary,
        Text = UiStrings.VpnResetCooldowns()
    };
    readonly InfoLabel cooldownNote = new()
    {
        Style = LabelStyle.Hint,
        AutoEllipsis = true
    };
    readonly ThemedListView servers = new();
    readonly InfoLabel logTitle = new()
    {
        Style = LabelStyle.Title,
        AutoSize = true,
        Text = UiStrings.VpnConnectionLog()
    };
    readonly ThemedListView log = new();
    readonly ContextMenuStrip contextMenu = new();
    readonly ToolTip tooltips = new();

    /// <summary>
    /// Both lists use details view with DPI-scaled column widths; only the server list has a header
    /// and the context menu.
    /// </summary>
    public VpnPanel()
    {
        servers.View = View.Details;
        servers.BorderStyle = BorderStyle.None;
        servers.FullRowSelect = true;
        servers.MultiSelect = false;
        servers.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        servers.LastColumnMinWidth = 60;
        servers.Columns.Add(UiStrings.VpnColumnServer(), DpiExtensions.ScaleToDpi(this, 92));
        servers.Columns.Add(UiStrings.VpnColumnCountry(), DpiExtensions.ScaleToDpi(this, 96));
        servers.Columns.Add(UiStrings.VpnColumnState(), DpiExtensions.ScaleToDpi(this, 60));
        servers.ContextMenuStrip = contextMenu;
        contextMenu.Font = FontSettings.GetCurrentFont();
        contextMenu.Opening += OnMenuOpening;

        log.View = View.Details;
        log.BorderStyle = BorderStyle.None;
        log.HeaderStyle = ColumnHeaderStyle.None;
        log.FullRowSelect = true;
        log.ShowItemToolTips = true;
        log.LastColumnMinWidth = 60;
        log.Columns.Add(UiStrings.VpnColumnMessage(), DpiExtensions.ScaleToDpi(this, 260));

        newIpButton.Click += OnNewIpClicked;
        disconnectButton.Click += OnDisconnectClicked;
        resetButton.Click += OnResetClicked;

        tooltips.SetToolTip(newIpButton, UiStrings.VpnNewIpTooltip());
        tooltips.SetToolTip(disconnectButton, UiStrings.VpnDisconnectTooltip());
        tooltips.SetToolTip(resetButton, UiStrings.VpnResetTooltip());

        Controls.Add(title);
        Controls.Add(status);
        Controls.Add(problem);
        Controls.Add(newIpButton);
        Controls.Add(disconnectButton);
        Controls.Add(resetButton);
        Controls.Add(cooldownNote);
        Controls.Add(servers);
        Controls.Add(logTitle);
        Controls.Add(log);
    }

    /// <summary>Why the VPN actions are blocked, or null when they are allowed.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<string?>? BlockReasonSource { get; set; }

    /// <summary>The cooldown length in minutes; the engine's own duration when unset.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<int>? CooldownSource { get; set; }

    /// <summary>The engine being driven, set by the host once login has produced one.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public VpnEngine? Engine
    {
        get;
        set
        {
            // Clearing the log cache and rows here forces the next RefreshState to rebuild the log
            // from the new engine's entries, even if the count happens to match.
            field = value;
            lastLogEntry = null;
            renderedLogCount = 0;
            log.Items.Clear();
            RefreshState();
        }
    }

    /// <summary>The server list (test access).</summary>
    internal ListView GetServerList() => servers;

    /// <summary>The connection log (test access).</summary>
    internal ListView GetLogList() => log;

    /// <summary>The new-IP button (test access).</summary>
    internal Button GetNewIpButton() => newIpButton;

    /// <summary>The disconnect button (test access).</summary>
    internal Button GetDisconnectButton() => disconnectButton;

    /// <summary>The cooldown-reset button (test access).</summary>
    internal Button GetResetButton() => resetButton;

    /// <summary>
    /// The passed scheme is not used; RefreshState reads the current theme from ThemeManager and
    /// recolours every row.
    /// </summary>
    public void ApplyTheme(ColorScheme scheme)
    {
        RefreshState();
    }

    /// <summary>The font or scale changed; restyle the menu and the columns.</summary>
    public void RefreshStyle()
    {
        contextMenu.Font = FontSettings.GetCurrentFont();
        // Only the first two columns are rescaled; the third is left to FitLastColumn.
        servers.Columns[0].Width = DpiExtensions.ScaleToDpi(this, 92);
        servers.Columns[1].Width = DpiExtensions.ScaleToDpi(this, 96);
        servers.FitLastColumn();
        PerformLayout();
    }

    /// <summary>Populates the controls from the current engine snapshot.</summary>
    public void RefreshState()
    {
        var engine = Engine;
        // Without an engine the controls keep whatever they last showed.
        if (engine is null || IsDisposed) return;
        var theme = ThemeManager.GetTheme();

        var active = engine.ActiveServer;
        // Builds two lines, the profile label (or not-connected) and the public IP (or
        // not-checked); a third line with the activity note is added only while the engine is
        // busy.
        var health = (active is not null
                ? UiStrings.VpnProfilePrefix() + engine.LabelOf(active)
                : UiStrings.VpnNotConnected())
            + Environment.NewLine + UiStrings.PublicIpPrefix() + (engine.PublicIp ?? UiStrings.VpnNotChecked());
        if (engine.IsBusy && engine.Activity is { } note) health += Environment.NewLine + note;
        SetText(status, health);

        var blockReason = BlockReasonSource?.Invoke();
        // A platform problem takes precedence over the host's block reason; only a platform
        // problem is drawn in the error colour, while a block reason uses LinkVisited.
        var problemText = engine.PlatformProblem() ??
            (blockReason is null ? null : UiStrings.VpnBlockedPrefix() + blockReason + UiStrings.VpnBlockedSuffix());
        var hadProblem = problem.Text.Length > 0;
        SetText(problem, problemText ?? string.Empty);
        problem.ForeColor = engine.PlatformProblem() is null ? theme.LinkVisited : theme.Error;
        // Layout is redone only when the problem label turns on or off, because OnLayout hides
        // that label and shifts everything below it.
        if (hadProblem != (problemText is not null)) PerformLayout();
        // New IP and disconnect need no problem and an idle engine, and new IP also needs a
        // non-empty catalog; reset only requires that there is no block reason.
        var controlsEnabled = problemText is null && !engine.IsBusy;
        newIpButton.Enabled = controlsEnabled && engine.Catalog.Count > 0;
        disconnectButton.Enabled = controlsEnabled;
        resetButton.Enabled = blockReason is null;
        var catalog = engine.Catalog;
        var available = engine.AvailableCount(catalog);
        // The host's value wins; otherwise the engine duration is truncated to whole minutes, so
        // 90 seconds shows as 1.
        var cooldownMinutes = CooldownSource?.Invoke() ?? (int)engine.CooldownDuration.TotalMinutes;
        SetText(cooldownNote, catalog.Count == 0
            ? UiStrings.VpnNoServers()
            : $"{catalog.Count}{UiStrings.VpnLocationsLead()}{UiStrings.VpnRequestChangeIp()}{UiStrings.VpnLocationsAvailableMiddle()}{available}{UiStrings.VpnLocationsAvailableReset()}{cooldownMinutes}{UiStrings.VpnMinutesSuffix()}");
        RepaintServers(engine, catalog, theme);
        RepaintLog(engine, theme);
    }

    void RepaintServers(VpnEngine engine, IReadOnlyList<VpnServer> catalog, ColorScheme theme)
    {
        servers.BeginUpdate();
        try
        {
            // Rows are compared to the catalog by reference, position by position; the rows are
            // rebuilt only if the count or any server differs, so an unchanged catalog keeps its
            // rows and selection.
            var sameCatalog = servers.Items.Count == catalog.Count;
            for (var i = 0; sameCatalog && i < catalog.Count; i++) sameCatalog = servers.Items[i].Tag == catalog[i];
            if (!sameCatalog)
            {
                servers.Items.Clear();
                foreach (var server in catalog)
                {
                    var item = new ListViewItem([server.Name, server.Country, string.Empty]) { Tag = server };
                    servers.Items.Add(item);
                }
            }
            foreach (ListViewItem item in servers.Items)
            {
                var server = (VpnServer)item.Tag!;
                // The state cell is "now" for the active server even if it is cooling down, then
                // the remaining cooldown if positive, otherwise available. The same order picks
                // the colour.
                var left = engine.Remaining(server.Name);
                var active = string.Equals(server.Name, engine.ActiveServer, StringComparison.OrdinalIgnoreCase);
                var state = active ? UiStrings.VpnNow() : left > TimeSpan.Zero ? VpnText.Duration(left) : UiStrings.VpnAvailable();
                var colour = active ? theme.Text : left > TimeSpan.Zero ? theme.SelectionText : theme.Selection;
                // Writing only changed text avoids needless item updates on every refresh.
                if (item.SubItems[2].Text != state) item.SubItems[2].Text = state;
                item.BackColor = theme.Border;
                item.ForeColor = colour;
            }
        }
        finally
        {
            servers.EndUpdate();
        }
    }

    void RepaintLog(VpnEngine engine, ColorScheme theme)
    {
        var entries = engine.LogEntries;
        // The log is treated as unchanged when the count matches and the last entry is the same
        // object; then only the colours are reapplied, which covers a theme change.
        if (entries.Count == renderedLogCount &&
            (entries.Count == 0 || ReferenceEquals(entries[^1], lastLogEntry)))
        {
            ApplyLogColours(theme);
            return;
        }
        log.BeginUpdate();
        try
        {
            log.Items.Clear();
            // With 200 entries this skips 50 and shows the last 150; with fewer than LogLines it
            // skips none.
            foreach (var entry in entries.Skip(Math.Max(0, entries.Count - LogLines)))
            {
                var text = entry.Time.ToLocalTime().ToString(UiStrings.VpnLogTimeFormat(), CultureInfo.CurrentCulture) + UiStrings.VpnLogSeparator() + entry.Message;
                log.Items.Add(new ListViewItem(text) { Tag = entry, ToolTipText = text });
            }
            ApplyLogColours(theme);
            // Scrolls so the newest entry is visible after each rebuild.
            if (log.Items.Count > 0) log.EnsureVisible(log.Items.Count - 1);
        }
        finally
        {
            log.EndUpdate();
        }
        // Stores the full entry count, not the shown count, so it compares directly with
        // entries.Count on the next pass.
        renderedLogCount = entries.Count;
        lastLogEntry = entries.Count == 0 ? null : entries[^1];
    }

    void ApplyLogColours(ColorScheme theme)
    {
        foreach (ListViewItem item in log.Items)
        {
            item.BackColor = theme.Border;
            // The colour is chosen by the entry's tone; any tone not listed falls back to
            // SelectionText.
            item.ForeColor = ((VpnLogEntry)item.Tag!).Tone switch
            {
                VpnTone.Success => theme.Text,
                VpnTone.Warning => theme.LinkVisited,
                VpnTone.Error => theme.Error,
                VpnTone.Action => theme.Hover,
                _ => theme.SelectionText
            };
        }
    }

    /// <summary>
    /// Builds the context menu from the row beneath the cursor: connect to that location, with its
    /// remaining cooldown, and its server address.
    /// </summary>
    void OnMenuOpening(object? sender, CancelEventArgs ev)
    {
        // The menu is rebuilt on every opening, so it reflects the row under the cursor and the
        // engine's state at that moment.
        contextMenu.Items.Clear();

        // Cursor.Position is in screen coordinates; converting it gives the point inside the
        // server list that GetItemAt expects.
        var point = servers.PointToClient(Cursor.Position);
        var engine = Engine;
        if (engine is not null && servers.GetItemAt(point.X, point.Y) is { Tag: VpnServer server } row)
        {
            // Selecting the row shows which location the menu applies to.
            row.Selected = true;
            if (string.Equals(server.Name, engine.ActiveServer, StringComparison.OrdinalIgnoreCase))
            {
                contextMenu.Items.Add(new ToolStripMenuItem(server.Name + UiStrings.VpnCurrentSuffix()) { Enabled = false });
            }
            else
            {
                var left = engine.Remaining(server.Name);
                var connect = new ToolStripMenuItem(UiStrings.VpnConnectPrefix() + server.Label +
                    (left > TimeSpan.Zero ? UiStrings.VpnCoolingSeparator() + VpnText.Duration(left) + UiStrings.VpnCoolingSuffix() : string.Empty))
                {
                    // This mirrors the button rules at the time the menu opens; RunActionAsync
                    // checks again when the item is clicked.
                    Enabled = BlockReasonSource?.Invoke() is null && engine.PlatformProblem() is null && !engine.IsBusy
                };
                connect.Click += async (_, _) => await RunActionAsync(current => current.ConnectToAsync(server, default));
                contextMenu.Items.Add(connect);
            }
        }
        else
        {
            // Without an engine or a server row under the cursor, no menu is shown.
            ev.Cancel = true;
            return;
        }
        // Both branches end with the server's address as a disabled, information-only item.
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(new ToolStripMenuItem(UiStrings.VpnServerIpPrefix() + server.ServerIp) { Enabled = false });
    }

    /// <summary>
    /// Asks the engine for a new IP across the whole catalog, passing the user-reset and change-IP
    /// strings; the call cannot be cancelled.
    /// </summary>
    async void OnNewIpClicked(object? sender, EventArgs e) =>
        await RunActionAsync(engine => engine.RequestNewIpAsync(new VpnRequest(
            engine.Catalog,
            null,
            UiStrings.VpnCooldownResetByUser(),
            UiStrings.VpnRequestChangeIp()), CancellationToken.None));

    async void OnDisconnectClicked(object? sender, EventArgs e) =>
        await RunActionAsync(engine => engine.DisconnectAsync(default));

    /// <summary>
    /// Runs one engine action when there is an engine, nothing blocks the actions and the engine is
    /// idle, then refreshes the panel.
    /// </summary>
    async Task RunActionAsync(Func<VpnEngine, Task> action)
    {
        var engine = Engine;
        // The conditions are checked again at run time because a menu item or button can be
        // clicked after the state that enabled it has changed.
        if (engine is null || BlockReasonSource?.Invoke() is not null || engine.IsBusy)
        {
            return;
        }
        // ConfigureAwait(true) resumes on the UI thread, which RefreshState needs because it
        // touches controls.
        await action(engine).ConfigureAwait(true);
        RefreshState();
    }

    static void SetText(Control control, string text)
    {
        // Skipping unchanged text avoids repainting and text-changed handling on every refresh.
        if (control.Text != text) control.Text = text;
    }

    /// <summary>
    /// Example, assuming ScaleToDpi returns its input, with a height of 600 and no problem shown:
    /// the controls reach top=188 and bottom=586, so logTop is max(268, 436)=436. The servers list
    /// gets 218 pixels, the log title sits at 414 and the log gets 150 pixels.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        int pad = DpiExtensions.ScaleToDpi(this, 14);
        int width = Math.Max(0, ClientSize.Width - pad * 2);
        int top = DpiExtensions.ScaleToDpi(this, 16);
        title.Location = new Point(pad, top);
        top += DpiExtensions.ScaleToDpi(this, 24);
        status.SetBounds(pad, top, width, DpiExtensions.ScaleToDpi(this, 50));
        top += DpiExtensions.ScaleToDpi(this, 52);
        problem.Visible = problem.Text.Length > 0;
        if (problem.Visible)
        {
            problem.SetBounds(pad, top, width, DpiExtensions.ScaleToDpi(this, 34));
            top += DpiExtensions.ScaleToDpi(this, 38);
        }
        int gap = DpiExtensions.ScaleToDpi(this, 6);
        int buttonHeight = DpiExtensions.ScaleToDpi(this, 30);
        // New IP takes three fifths of the row after the gap; with a width of 300 and a gap of 6,
        // new IP gets 176 and disconnect gets 118.
        int newIpWidth = (width - gap) * 3 / 5;
        newIpButton.SetBounds(pad, top, newIpWidth, buttonHeight);
        disconnectButton.SetBounds(pad + newIpWidth + gap, top, width - newIpWidth - gap, buttonHeight);
        top += buttonHeight + gap;
        resetButton.SetBounds(pad, top, width, DpiExtensions.ScaleToDpi(this, 28));
        top += DpiExtensions.ScaleToDpi(this, 28) + DpiExtensions.ScaleToDpi(this, 10);
        cooldownNote.SetBounds(pad, top, width, DpiExtensions.ScaleToDpi(this, 20));
        top += DpiExtensions.ScaleToDpi(this, 22);
        var logHeight = DpiExtensions.ScaleToDpi(this, 150);
        var bottom = ClientSize.Height - pad;
        // On a short panel the log drops below its usual position so at least 80 pixels stay
        // between the cooldown note and the log.
        var logTop = Math.Max(top + DpiExtensions.ScaleToDpi(this, 80), bottom - logHeight);
        servers.SetBounds(pad, top, width, Math.Max(DpiExtensions.ScaleToDpi(this, 60), logTop - DpiExtensions.ScaleToDpi(this, 30) - top));
        logTitle.Location = new Point(pad, logTop - DpiExtensions.ScaleToDpi(this, 22));
        log.SetBounds(pad, logTop, width, Math.Max(DpiExtensions.ScaleToDpi(this, 40), bottom - logTop));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The context menu and the tooltip component are not in Controls, so they are disposed
            // here.
            contextMenu.Dispose();
            tooltips.Dispose();
        }
        base.Dispose(disposing);
    }

    void OnResetClicked(object? sender, EventArgs e)
    {
        // Reset is refused only by a block reason; a platform problem or a busy engine does not
        // stop it.
        if (BlockReasonSource?.Invoke() is null) Engine?.ResetCooldowns();
    }
}
