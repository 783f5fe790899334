/*
 * Provides a modal settings dialog that edits a shared UserSettings object in place while it is
 * open. Five pages (layout, font, palette, IP, VPN) share one side rail, and ShowPanel keeps
 * exactly one page visible. Every user change follows the same path: compare with the stored
 * value, write the setting, call onSettingsChanged, then refresh the affected page or the whole
 * dialog. The refresh methods assign control values, which raises the same change events. The
 * equality checks and the updatingFont and updatingVpn flags stop those echoes from writing back.
 * The connect button is the only path that closes with DialogResult.OK and sets IsClosing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Theming.Controls;
using RawInputMacro.Core;
using RawInputMacro.UI;
using RawInputMacro.Vpn;
using UiStrings = Localization.UiStrings;

namespace App;

internal sealed class SettingsForm : System.Windows.Forms.Form {
  /// <summary>
  /// Held by reference and changed directly by every handler. The caller sees each edit at once,
  /// without waiting for the dialog to close.
  /// </summary>
  private readonly RawInputMacro.Core.UserSettings settings;
  /// <summary>
  /// Called after every stored change: layout, font, palette, IP and VPN fields. It carries no hint
  /// of which field changed.
  /// </summary>
  private readonly System.Action onSettingsChanged;
  /// <summary>
  /// Picks which of four IP mode texts is shown, and hides the connect row when true.
  /// </summary>
  private readonly bool elevated;
  /// <summary>
  /// Returns null when a relaunch is possible, otherwise a reason string. RefreshIpPage shows that
  /// reason and uses it to disable the connect button.
  /// </summary>
  private readonly System.Func<string?> whyCannotRelaunch;
  /// <summary>
  /// Maps a font family to the largest size it may use. It caps the slider maximum and clamps
  /// FontSize when the family changes.
  /// </summary>
  private readonly System.Func<string, int> largestSize;
  /// <summary>
  /// True only while RefreshFontPage assigns slider values, so OnFontSizeChanged ignores the events
  /// those assignments raise.
  /// </summary>
  private bool updatingFont;
  /// <summary>
  /// Owned by the form and replaced on each font refresh. Only the current instance survives, and
  /// Dispose releases it.
  /// </summary>
  private System.Drawing.Font? previewFont;
  /// <summary>
  /// True only inside RefreshVpnPage, so the cooldown and disconnect handlers ignore values pushed
  /// from settings.
  /// </summary>
  private bool updatingVpn;

  // ---- Side rail and action row ----
  private readonly ThemedPanel sideRail = new ThemedPanel();
  /// <summary>
  /// The five tabs sit in sideRail 38 px apart (see BuildLayout). ShowPanel marks the tab of the
  /// visible page as Active.
  /// </summary>
  private readonly ActionButton layoutTab = new ActionButton();
  private readonly ActionButton fontTab = new ActionButton();
  private readonly ActionButton paletteTab = new ActionButton();
  private readonly ActionButton ipTab = new ActionButton();
  private readonly ActionButton vpnTab = new ActionButton();
  private readonly ThemedPanel bottomBar = new ThemedPanel();
  private readonly InfoLabel bottomHint = new InfoLabel();
  private readonly ActionButton closeButton = new ActionButton();

  // ---- Layout ----
  private readonly Panel layoutPage = new Panel();
  private readonly InfoLabel layoutHeading = new InfoLabel();
  private readonly InfoLabel layoutDescription = new InfoLabel();
  /// <summary>
  /// Keyed by layout so RefreshAll can mark the tile matching settings.Layout as Selected.
  /// </summary>
  private readonly Dictionary<InterfaceLayout, ThemedButton> layoutTiles = new Dictionary<InterfaceLayout, ThemedButton>();
  private readonly InfoLabel layoutNote = new InfoLabel();

  // ---- Font ----
  private readonly Panel fontPage = new Panel();
  private readonly InfoLabel fontHeading = new InfoLabel();
  private readonly InfoLabel fontDescription = new InfoLabel();
  private readonly InfoLabel fontFamilyCaption = new InfoLabel { Style = LabelStyle.Strong };
  /// <summary>
  /// Case-insensitive keys match the OrdinalIgnoreCase comparisons in SelectFontFamily and
  /// RefreshFontPage.
  /// </summary>
  private readonly Dictionary<string, ThemedButton> fontTiles = new Dictionary<string, ThemedButton>(StringComparer.OrdinalIgnoreCase);
  private readonly InfoLabel fontFamilyName = new InfoLabel();
  private readonly InfoLabel fontSizeCaption = new InfoLabel { Style = LabelStyle.Strong };
  private readonly InfoLabel fontSizeValue = new InfoLabel();
  private readonly InfoLabel smallSizeGlyph = new InfoLabel();
  private readonly RangeSlider fontSizeSlider = new RangeSlider();
  private readonly InfoLabel largeSizeGlyph = new InfoLabel();
  private readonly InfoLabel fontSizeRange = new InfoLabel();
  private readonly InfoLabel previewCaption = new InfoLabel { Style = LabelStyle.Strong };
  private readonly InfoLabel previewLabel = new InfoLabel { OwnFont = true };

  // ---- Palette ----
  private readonly Panel palettePage = new Panel();
  private readonly InfoLabel paletteHeading = new InfoLabel();
  private readonly InfoLabel paletteDescription = new InfoLabel();
  /// <summary>
  /// Keyed by the palette's Name, case-sensitively. RefreshAll compares these keys with the active
  /// theme's Name using ordinal ==.
  /// </summary>
  private readonly Dictionary<string, ThemedButton> paletteTiles = new Dictionary<string, ThemedButton>(StringComparer.Ordinal);
  private readonly CheckInput followWindowsTheme = new CheckInput();
  private readonly InfoLabel followWindowsThemeNote = new InfoLabel();

  // ---- Virtual IP ----
  private readonly Panel ipPage = new Panel();
  private readonly FlowLayoutPanel ipFlow = new FlowLayoutPanel();
  private readonly InfoLabel ipHeading = new InfoLabel();
  private readonly InfoLabel ipDescription = new InfoLabel();
  private readonly CheckInput ipControl = new CheckInput();
  private readonly InfoLabel ipControlNote = new InfoLabel();
  private readonly AutoSizeLabel ipStatus = new AutoSizeLabel();
  private readonly InfoLabel ipModeText = new InfoLabel();
  private readonly FlowLayoutPanel connectRow = new FlowLayoutPanel();
  private readonly ActionButton connectButton = new ActionButton();
  private readonly InfoLabel connectHint = new InfoLabel();

  // ---- VPN ----
  private readonly Panel vpnPage = new Panel();
  private readonly FlowLayoutPanel vpnFlow = new FlowLayoutPanel();
  private readonly InfoLabel vpnHeading = new InfoLabel();
  private readonly InfoLabel vpnDescription = new InfoLabel();
  private readonly InfoLabel vpnFolderCaption = new InfoLabel();
  private readonly FlowLayoutPanel vpnFolderRow = new FlowLayoutPanel();
  private readonly ThemedTextBox vpnFolderBox = new ThemedTextBox();
  private readonly ActionButton browseButton = new ActionButton();
  private readonly ActionButton resetFolderButton = new ActionButton();
  private readonly InfoLabel vpnServerSummary = new InfoLabel();
  private readonly FlowLayoutPanel cooldownRow = new FlowLayoutPanel();
  private readonly InfoLabel cooldownCaption = new InfoLabel();
  private readonly ThemedNumericUpDown cooldownBox = new ThemedNumericUpDown();
  private readonly InfoLabel cooldownUnit = new InfoLabel();
  private readonly InfoLabel cooldownNote = new InfoLabel();
  private readonly CheckInput disconnectOnExit = new CheckInput();
  private readonly InfoLabel disconnectNote = new InfoLabel();

  /// <summary>
  /// The Font is assigned first. With AutoScaleMode.Font set in BuildLayout, Windows Forms scales
  /// the fixed pixel coordinates by comparing this font with the 7x15 design dimensions.
  /// </summary>
  public SettingsForm(RawInputMacro.Core.UserSettings settings, System.Action onSettingsChanged, bool elevated = false,
    System.Func<string?>? whyCannotRelaunch = null, System.Func<string, int>? largestSize = null) {
    Font = FontSettings.GetCurrentFont();
    // Both callbacks and the settings object are required. A null argument throws before any
    // control is built.
    this.settings = settings ?? throw new System.ArgumentNullException(UiStrings.cp());
    this.onSettingsChanged = onSettingsChanged ?? throw new System.ArgumentNullException(UiStrings.Iq());
    this.elevated = elevated;
    // With no callback given, relaunch is always treated as possible.
    this.whyCannotRelaunch = whyCannotRelaunch ?? (() => null);
    // The default sizing measures on a desktop Graphics for its DPI and fits against the primary
    // screen's working area. It falls back to a 1920x1040 rectangle when no primary screen is
    // reported.
    this.largestSize = largestSize ?? (family => { using var measure = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero); var area = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1920, 1040); return FontSettings.FitFontSize(family, area, measure.DpiX); });
    // Controls must exist before ShowPanel and RefreshAll touch them. RefreshAll(true) then loads
    // every page from settings and applies the theme to the whole control tree.
    BuildLayout();
    ShowPanel(layoutPage);
    RefreshAll(true);
  }

  /// <summary>
  /// These accessors expose internal controls and tile maps to other code in the assembly without
  /// making the fields public.
  /// </summary>
  internal IReadOnlyDictionary<InterfaceLayout, ThemedButton> LayoutTileMap => layoutTiles;

  internal IReadOnlyDictionary<string, ThemedButton> PaletteTileMap => paletteTiles;

  internal CheckBox FollowWindowsThemeBox => followWindowsTheme;

  internal CheckBox IpControlCheckBox => ipControl;

  internal Control IpStatusLabel => ipStatus;

  internal Button ConnectButton => connectButton;

  internal TextBox VpnFolderBox => vpnFolderBox;

  internal string CooldownCaptionText => cooldownCaption.Text;

  internal NumericUpDown CooldownNumeric => cooldownBox;

  internal CheckBox DisconnectOnExitBox => disconnectOnExit;

  /// <summary>
  /// Set only in OnConnectClicked, just before the dialog closes with OK. Closing through the close
  /// button or Escape leaves it false.
  /// </summary>
  public bool IsClosing { get; private set; }

  internal IReadOnlyDictionary<string, ThemedButton> FontTileMap => fontTiles;

  internal RangeSlider FontSizeSlider => fontSizeSlider;

  internal Label PreviewLabel => previewLabel;

  /// <summary>
  /// Normalises the path to an absolute form without a trailing separator. Example: if DefaultRoot
  /// is "C:\Vpn\" and path is "c:\vpn", both trim to equal text ignoring case, so an empty string
  /// is stored to mean "use the default". A new value is written and reported only when it differs.
  /// The page is refreshed either way so the folder box, reset button and server summary reload. An
  /// empty path makes Path.GetFullPath throw, which is why the browse handler filters empty
  /// selections.
  /// </summary>
  internal void ApplyVpnConfigRoot(string path) {
    string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    string stored = string.Equals(full, Path.TrimEndingDirectorySeparator(VpnFolders.DefaultRoot), StringComparison.OrdinalIgnoreCase) ? string.Empty : full;
    if (!string.Equals(settings.VpnConfigRoot, stored, StringComparison.OrdinalIgnoreCase)) {
      settings.VpnConfigRoot = stored;
      onSettingsChanged();
    }
    RefreshVpnPage();
  }

  /// <summary>Shows the page whose tab title is given; unknown titles show the layout page.</summary>
  internal void ShowPage(string title) {
    // Matches the string with exact ordinal == against the same strings given to the tabs as their
    // text. Any other string, including the layout tab's own text, falls through to the layout
    // page.
    Panel page = title == UiStrings.IR() ? fontPage : (title == UiStrings.Ir() ? palettePage : (title == UiStrings.DT() ? ipPage : (title == UiStrings.IS() ? vpnPage : layoutPage)));
    ShowPanel(page);
  }

  private void BuildLayout() {
    // Layout is suspended while the whole tree is built, then applied once at the end by
    // ResumeLayout(false) plus PerformLayout.
    SuspendLayout();
    sideRail.Dock = DockStyle.Left;
    sideRail.Width = 180;
    sideRail.Role = PanelRole.Chrome;
    sideRail.AnchorEdges = AnchorStyles.Right;
    // Tabs are 34 px tall and start 38 px apart (12, 50, 88, 126, 164), which leaves a 4 px gap
    // between them.
    StyleTab(layoutTab, UiStrings.hV(), 12);
    StyleTab(fontTab, UiStrings.IR(), 50);
    StyleTab(paletteTab, UiStrings.Ir(), 88);
    StyleTab(ipTab, UiStrings.DT(), 126);
    StyleTab(vpnTab, UiStrings.IS(), 164);
    layoutTab.Click += (_, _) => ShowPanel(layoutPage);
    fontTab.Click += (_, _) => ShowPanel(fontPage);
    paletteTab.Click += (_, _) => ShowPanel(palettePage);
    ipTab.Click += (_, _) => ShowPanel(ipPage);
    vpnTab.Click += (_, _) => ShowPanel(vpnPage);
    sideRail.Controls.Add(layoutTab);
    sideRail.Controls.Add(fontTab);
    sideRail.Controls.Add(paletteTab);
    sideRail.Controls.Add(ipTab);
    sideRail.Controls.Add(vpnTab);

    bottomBar.Dock = DockStyle.Bottom;
    bottomBar.Size = new Size(760, 52);
    bottomBar.Role = PanelRole.Chrome;
    bottomBar.AnchorEdges = AnchorStyles.Top;
    bottomHint.AutoSize = true;
    bottomHint.Location = new Point(16, 19);
    bottomHint.Style = LabelStyle.Muted;
    bottomHint.Text = UiStrings.Is();
    // Anchored to the top-right corner. Its right edge is 644 + 100 = 744, which leaves the same
    // 16 px margin as the hint on the left.
    closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
    closeButton.Location = new Point(644, 11);
    closeButton.Size = new Size(100, 30);
    closeButton.State = ButtonState.Standard;
    closeButton.Text = UiStrings.IT();
    // Together with CancelButton below, Escape and this button both close the dialog with
    // DialogResult.Cancel.
    closeButton.DialogResult = DialogResult.Cancel;
    closeButton.TabIndex = 20;
    bottomBar.Controls.Add(bottomHint);
    bottomBar.Controls.Add(closeButton);

    layoutPage.Dock = DockStyle.Fill;
    Heading(layoutHeading, UiStrings.It());
    Description(layoutDescription, UiStrings.IU());
    layoutPage.Controls.Add(layoutHeading);
    layoutPage.Controls.Add(layoutDescription);
    // Layout tiles are 172 px wide on a 182 px step, giving x = 20, 202 and 384. The last one ends
    // at 556, inside the 540 px content column.
    int x = 20;
    foreach (var layout in new[] { InterfaceLayout.Console, InterfaceLayout.Atelier, InterfaceLayout.Epuree }) {
      ThemedButton tile = new ThemedButton {
        Location = new Point(x, 96),
        Size = new Size(172, 196),
        Text = MainForm.GetLayoutName(layout)
      };
      switch (layout) {
        case InterfaceLayout.Console: tile.Hint = UiStrings.Iu(); break;
        case InterfaceLayout.Atelier: tile.Hint = UiStrings.IV(); break;
        default: tile.Hint = UiStrings.Iv(); break;
      }
      // The foreach variable is fresh on each iteration, so every painter and click handler
      // captures its own layout.
      tile.Painter = (g, client) => DrawLayoutTile(g, client, layout);
      // The tab order follows the numeric value of the layout enum, not the order of the array.
      tile.TabIndex = (int)layout;
      tile.Click += (_, _) => SelectLayout(layout);
      layoutTiles[layout] = tile;
      layoutPage.Controls.Add(tile);
      x += 182;
    }
    layoutNote.Location = new Point(20, 306);
    layoutNote.Size = new Size(540, 100);
    layoutNote.Style = LabelStyle.Muted;
    layoutPage.Controls.Add(layoutNote);

    palettePage.Dock = DockStyle.Fill;
    Heading(paletteHeading, UiStrings.IW());
    Description(paletteDescription, UiStrings.Iw());
    palettePage.Controls.Add(paletteHeading);
    palettePage.Controls.Add(paletteDescription);
    // Palette tiles fill a three-column grid: column i % 3 moves x by 182, and row i / 3 moves y
    // by 118. Example: i = 4 gives x = 20 + 182 = 202 and y = 96 + 118 = 214. GetPresets is called
    // on every pass, so the loop depends on it returning the same list each time.
    for (int i = 0; i < ColorScheme.GetPresets().Count; i++) {
      // Copied into a loop-local variable so each painter and click closure keeps its own palette.
      ColorScheme palette = ColorScheme.GetPresets()[i];
      ThemedButton tile = new ThemedButton {
        Location = new Point(20 + i % 3 * 182, 96 + i / 3 * 118),
        Size = new Size(172, 110),
        Text = palette.DisplayName,
        Painter = (g, client) => DrawCanvas(g, client, palette),
        TabIndex = i
      };
      tile.Click += (_, _) => SelectPalette(palette);
      paletteTiles[palette.Name] = tile;
      palettePage.Controls.Add(tile);
    }
    followWindowsTheme.AutoSize = true;
    // Placed at y 342, just below a second tile row that ends at 214 + 110 = 324.
    followWindowsTheme.Location = new Point(20, 342);
    followWindowsTheme.Text = UiStrings.IX();
    followWindowsTheme.TabIndex = 10;
    // The event also fires when RefreshAll assigns Checked. The handler's equality check turns
    // that echo into a no-op.
    followWindowsTheme.CheckedChanged += OnFollowWindowsThemeChanged;
    followWindowsThemeNote.Location = new Point(43, 366);
    followWindowsThemeNote.Size = new Size(517, 36);
    followWindowsThemeNote.Style = LabelStyle.Muted;
    followWindowsThemeNote.Text = UiStrings.Ix();
    palettePage.Controls.Add(followWindowsTheme);
    palettePage.Controls.Add(followWindowsThemeNote);

    BuildFontPage();
    BuildIpPage();
    BuildVpnPage();

    AutoScaleDimensions = new SizeF(7f, 15f);
    AutoScaleMode = AutoScaleMode.Font;
    ClientSize = new Size(760, 560);
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterParent;
    CancelButton = closeButton;
    Text = UiStrings.gY();
    // Docking runs in reverse order of the collection, so bottomBar (added last) docks first and
    // spans the full width. sideRail then takes the left edge above it, and the Fill pages share
    // whatever space remains.
    Controls.Add(layoutPage);
    Controls.Add(fontPage);
    Controls.Add(palettePage);
    Controls.Add(ipPage);
    Controls.Add(vpnPage);
    Controls.Add(sideRail);
    Controls.Add(bottomBar);
    ResumeLayout(false);
    PerformLayout();
  }

  // ------------------------------------------------------------------
  // Virtual IP tab
  // ------------------------------------------------------------------

  private void BuildIpPage() {
    // A top-down, non-wrapping flow stacks the rows. Text that grows taller pushes the later rows
    // down, with no fixed coordinates to adjust.
    ipPage.Dock = DockStyle.Fill;
    ipFlow.Dock = DockStyle.Fill;
    ipFlow.FlowDirection = FlowDirection.TopDown;
    ipFlow.WrapContents = false;
    ipFlow.Padding = new Padding(17, 17, 0, 0);

    Heading(ipHeading, UiStrings.DT());
    ipHeading.Margin = new Padding(3, 3, 3, 8);
    Description(ipDescription, UiStrings.IY());
    // Wrapping replaces the fixed 540x40 size that Description set with auto height at a maximum
    // width of 540.
    Wrapping(ipDescription);

    ipControl.AutoSize = true;
    ipControl.Text = UiStrings.Iy();
    ipControl.Margin = new Padding(3, 10, 3, 3);
    ipControl.TabIndex = 0;
    ipControl.CheckedChanged += OnIpControlChanged;
    ipControlNote.AutoSize = true;
    // A 492 px width plus the 51 px left indent keeps the note within the same column as the wider
    // rows.
    ipControlNote.MaximumSize = new Size(492, 0);
    ipControlNote.Style = LabelStyle.Muted;
    ipControlNote.Margin = new Padding(51, 0, 3, 3);
    ipControlNote.Text = UiStrings.IZ();

    ipStatus.Width = 540;
    ipStatus.Margin = new Padding(3, 8, 3, 3);
    ipStatus.Caption = UiStrings.Iz();
    ipStatus.Text = UiStrings.iA();

    ipModeText.AutoSize = true;
    ipModeText.MaximumSize = new Size(540, 0);
    ipModeText.Margin = new Padding(3, 12, 3, 6);

    // The button and hint share one row, so hiding connectRow in RefreshIpPage hides both
    // together.
    connectRow.AutoSize = true;
    connectRow.WrapContents = false;
    connectRow.Margin = new Padding(0);
    connectButton.AutoSize = true;
    connectButton.State = ButtonState.Standard;
    connectButton.Text = UiStrings.ia();
    connectButton.TabIndex = 1;
    connectButton.Click += OnConnectClicked;
    connectHint.AutoSize = true;
    connectHint.Style = LabelStyle.Muted;
    connectHint.Anchor = AnchorStyles.Left;
    connectHint.Margin = new Padding(8, 3, 3, 3);
    connectRow.Controls.Add(connectButton);
    connectRow.Controls.Add(connectHint);

    ipFlow.Controls.Add(ipHeading);
    ipFlow.Controls.Add(ipDescription);
    ipFlow.Controls.Add(ipControl);
    ipFlow.Controls.Add(ipControlNote);
    ipFlow.Controls.Add(ipStatus);
    ipFlow.Controls.Add(ipModeText);
    ipFlow.Controls.Add(connectRow);
    ipPage.Controls.Add(ipFlow);
  }

  // ------------------------------------------------------------------
  // Font tab
  // ------------------------------------------------------------------

  private void BuildFontPage() {
    fontPage.Dock = DockStyle.Fill;
    Heading(fontHeading, UiStrings.IR());
    Description(fontDescription, UiStrings.iB());
    fontPage.Controls.Add(fontHeading);
    fontPage.Controls.Add(fontDescription);
    fontFamilyCaption.AutoSize = true;
    fontFamilyCaption.Location = new Point(20, 100);
    fontFamilyCaption.Text = UiStrings.ib();
    fontPage.Controls.Add(fontFamilyCaption);

    // Font tiles are 100 px wide on a 108 px step. tabIndex keeps counting past the last tile, so
    // the slider tabs next.
    int x = 20;
    int tabIndex = 0;
    foreach (FontOption option in FontSettings.GetAvailableFonts()) {
      // Loop-local, so each tile's painter and click handler keep their own family name.
      string family = option.GetFamilyName();
      ThemedButton tile = new ThemedButton {
        Location = new Point(x, 120),
        Size = new Size(100, 96),
        Text = family,
        Painter = (g, client) => DrawFontSample(g, client, family, client.Height * 0.62f),
        TabIndex = tabIndex++
      };
      tile.Click += (_, _) => SelectFontFamily(family);
      fontTiles[family] = tile;
      fontPage.Controls.Add(tile);
      x += 108;
    }

    fontFamilyName.Location = new Point(20, 222);
    fontFamilyName.Size = new Size(540, 20);
    fontFamilyName.Style = LabelStyle.Muted;
    fontPage.Controls.Add(fontFamilyName);
    fontSizeCaption.AutoSize = true;
    fontSizeCaption.Location = new Point(20, 256);
    fontSizeCaption.Text = UiStrings.iC();
    fontPage.Controls.Add(fontSizeCaption);
    fontSizeValue.AutoSize = true;
    fontSizeValue.Location = new Point(96, 254);
    fontPage.Controls.Add(fontSizeValue);

    smallSizeGlyph.AutoSize = false;
    smallSizeGlyph.Location = new Point(20, 276);
    smallSizeGlyph.Size = new Size(28, 36);
    smallSizeGlyph.TextAlign = ContentAlignment.MiddleCenter;
    smallSizeGlyph.Text = UiStrings.Gu();
    // The form creates and owns this Font, and disposes it in Dispose.
    smallSizeGlyph.Font = new Font(UiStrings.ic(), 8f);
    fontPage.Controls.Add(smallSizeGlyph);
    fontSizeSlider.Location = new Point(52, 276);
    fontSizeSlider.Size = new Size(468, 36);
    // The range starts at 6 to 24. RefreshFontPage replaces Maximum with the current family's
    // largest size.
    fontSizeSlider.Minimum = 6;
    fontSizeSlider.Maximum = 24;
    fontSizeSlider.TabIndex = tabIndex;
    fontSizeSlider.AccessibleName = UiStrings.iD();
    fontSizeSlider.AddValueChanged(OnFontSizeChanged);
    fontPage.Controls.Add(fontSizeSlider);
    largeSizeGlyph.AutoSize = false;
    largeSizeGlyph.Location = new Point(522, 270);
    largeSizeGlyph.Size = new Size(38, 44);
    largeSizeGlyph.TextAlign = ContentAlignment.MiddleCenter;
    largeSizeGlyph.Text = UiStrings.Gu();
    largeSizeGlyph.Font = new Font(UiStrings.ic(), 17f);
    fontPage.Controls.Add(largeSizeGlyph);

    fontSizeRange.Location = new Point(20, 318);
    fontSizeRange.Size = new Size(540, 38);
    fontSizeRange.Style = LabelStyle.Muted;
    fontPage.Controls.Add(fontSizeRange);
    previewCaption.AutoSize = true;
    previewCaption.Location = new Point(20, 362);
    previewCaption.Text = UiStrings.id();
    fontPage.Controls.Add(previewCaption);
    previewLabel.Location = new Point(20, 382);
    previewLabel.Size = new Size(540, 90);
    previewLabel.AutoEllipsis = true;
    previewLabel.TextAlign = ContentAlignment.MiddleLeft;
    previewLabel.Text = UiStrings.iE();
    fontPage.Controls.Add(previewLabel);
  }

  /// <summary>
  /// Sizes are in pixels with a 6 px floor, so very small tiles still get a usable font. NoPrefix
  /// draws an ampersand literally instead of as a mnemonic marker.
  /// </summary>
  private static void DrawFontSample(Graphics g, Rectangle bounds, string family, float size) {
    using (var font = new Font(family, Math.Max(6f, size), FontStyle.Regular, GraphicsUnit.Pixel)) {
      TextRenderer.DrawText(g, UiStrings.ie(), font, bounds, ThemeManager.GetTheme().Selection,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
  }

  /// <summary>
  /// Does nothing when the family is unchanged ignoring case. Otherwise the size is clamped to the
  /// new family's limit. Example: a size of 20 with a largest size of 16 stores 16. The caller is
  /// told before the page refreshes.
  /// </summary>
  private void SelectFontFamily(string family) {
    if (string.Equals(settings.FontFamily, family, StringComparison.OrdinalIgnoreCase)) return;
    settings.FontFamily = family;
    settings.FontSize = Math.Min(settings.FontSize, (float)largestSize(family));
    onSettingsChanged();
    RefreshFontPage();
  }

  /// <summary>
  /// Skips echoes raised during RefreshFontPage, and slider values equal to the stored size, so
  /// onSettingsChanged runs only for a real user change.
  /// </summary>
  private void OnFontSizeChanged(object? sender, EventArgs e) {
    if (updatingFont || settings.FontSize == fontSizeSlider.Value) return;
    settings.FontSize = fontSizeSlider.Value;
    onSettingsChanged();
    RefreshFontPage();
  }

  /// <summary>
  /// Highlights the family and size that FontSettings.ResolveFont returns, which may differ from
  /// the stored values. The stored settings are not rewritten here.
  /// </summary>
  private void RefreshFontPage() {
    updatingFont = true;
    try {
      int largest = largestSize(settings.FontFamily);
      (string family, float size) = FontSettings.ResolveFont(settings.FontFamily, settings.FontSize, largest);
      foreach (var (name, tile) in fontTiles)
        tile.Selected = string.Equals(name, family, StringComparison.OrdinalIgnoreCase);
      // Requires the resolved family to appear in KnownFonts with exactly the same casing, because
      // First throws when nothing matches.
      fontFamilyName.Text = FontSettings.KnownFonts.First(f => f.GetFamilyName() == family).GetLabel();
      // Maximum is set before Value, so the new size is checked against this family's limit rather
      // than the previous family's.
      fontSizeSlider.Maximum = largest;
      // The cast truncates the size. A stored 10.5 shows as 10 while the setting keeps 10.5,
      // because updatingFont stops the echo from writing it back.
      fontSizeSlider.Value = (int)size;
      // A size of exactly 9 gets a different suffix string from every other size.
      fontSizeValue.Text = size != 9f
        ? size.ToString(UiStrings.dl()) + UiStrings.iF()
        : size.ToString(UiStrings.dl()) + UiStrings.@if();
      // The range text is built from the fixed minimum of 6 and the current family's largest size.
      fontSizeRange.Text = UiStrings.iG() + 6 + UiStrings.ig() + largest + UiStrings.iH() + UiStrings.ih();
      // The label receives the new font before the old one is disposed, so it never holds a
      // disposed Font.
      Font? old = previewFont;
      previewFont = new Font(family, size);
      previewLabel.Font = previewFont;
      old?.Dispose();
    } finally {
      // The flag is cleared in finally, so a throw from First or ResolveFont cannot leave font
      // events muted.
      updatingFont = false;
    }
  }

  // ------------------------------------------------------------------
  // VPN tab
  // ------------------------------------------------------------------

  private void BuildVpnPage() {
    vpnPage.Dock = DockStyle.Fill;
    vpnFlow.Dock = DockStyle.Fill;
    vpnFlow.FlowDirection = FlowDirection.TopDown;
    vpnFlow.WrapContents = false;
    vpnFlow.Padding = new Padding(17, 17, 0, 0);

    Heading(vpnHeading, UiStrings.IS());
    vpnHeading.Margin = new Padding(3, 3, 3, 8);
    Description(vpnDescription, UiStrings.iI());
    Wrapping(vpnDescription);
    vpnFolderCaption.AutoSize = true;
    vpnFolderCaption.Text = UiStrings.ii();
    vpnFolderCaption.Margin = new Padding(3, 10, 3, 3);

    vpnFolderRow.AutoSize = true;
    vpnFolderRow.WrapContents = false;
    vpnFolderRow.Margin = new Padding(0);
    vpnFolderBox.Width = 330;
    vpnFolderBox.ReadOnly = true;
    vpnFolderBox.TabStop = false;
    vpnFolderBox.Margin = new Padding(3, 4, 3, 3);
    browseButton.AutoSize = true;
    browseButton.Text = UiStrings.cT();
    browseButton.TabIndex = 0;
    browseButton.Click += OnBrowseVpnFolder;
    resetFolderButton.AutoSize = true;
    resetFolderButton.Text = UiStrings.iJ();
    resetFolderButton.TabIndex = 1;
    resetFolderButton.Click += (_, _) => ApplyVpnConfigRoot(VpnFolders.DefaultRoot);
    vpnFolderRow.Controls.Add(vpnFolderBox);
    vpnFolderRow.Controls.Add(browseButton);
    vpnFolderRow.Controls.Add(resetFolderButton);

    vpnServerSummary.AutoSize = true;
    vpnServerSummary.MaximumSize = new Size(540, 0);
    vpnServerSummary.Style = LabelStyle.Muted;
    vpnServerSummary.Margin = new Padding(3, 0, 3, 3);

    // The cooldown spins in whole minutes, bounded by the engine's own limits.
    cooldownRow.AutoSize = true;
    cooldownRow.WrapContents = false;
    cooldownRow.Margin = new Padding(0, 14, 0, 0);
    cooldownCaption.AutoSize = true;
    cooldownCaption.Anchor = AnchorStyles.Left;
    cooldownCaption.Text = UiStrings.ij();
    cooldownBox.Width = 80;
    cooldownBox.Minimum = (decimal)VpnEngine.MinCooldown.TotalMinutes;
    cooldownBox.Maximum = (decimal)VpnEngine.MaxCooldown.TotalMinutes;
    cooldownBox.TabIndex = 2;
    // RefreshVpnPage also raises this event when it assigns Value, and updatingVpn makes that echo
    // a no-op.
    cooldownBox.ValueChanged += OnCooldownChanged;
    cooldownUnit.AutoSize = true;
    cooldownUnit.Anchor = AnchorStyles.Left;
    cooldownUnit.Style = LabelStyle.Muted;
    cooldownUnit.Text = UiStrings.iK();
    cooldownRow.Controls.Add(cooldownCaption);
    cooldownRow.Controls.Add(cooldownBox);
    cooldownRow.Controls.Add(cooldownUnit);

    cooldownNote.AutoSize = true;
    cooldownNote.MaximumSize = new Size(540, 0);
    cooldownNote.Style = LabelStyle.Muted;
    cooldownNote.Margin = new Padding(3, 0, 3, 3);
    cooldownNote.Text = UiStrings.ik();
    disconnectOnExit.AutoSize = true;
    disconnectOnExit.Text = UiStrings.iL();
    disconnectOnExit.Margin = new Padding(3, 14, 3, 3);
    disconnectOnExit.TabIndex = 3;
    disconnectOnExit.CheckedChanged += OnDisconnectOnExitChanged;
    disconnectNote.AutoSize = true;
    disconnectNote.MaximumSize = new Size(540, 0);
    disconnectNote.Style = LabelStyle.Muted;
    disconnectNote.Margin = new Padding(3, 0, 3, 3);
    disconnectNote.Text = UiStrings.il();

    vpnFlow.Controls.Add(vpnHeading);
    vpnFlow.Controls.Add(vpnDescription);
    vpnFlow.Controls.Add(vpnFolderCaption);
    vpnFlow.Controls.Add(vpnFolderRow);
    vpnFlow.Controls.Add(vpnServerSummary);
    vpnFlow.Controls.Add(cooldownRow);
    vpnFlow.Controls.Add(cooldownNote);
    vpnFlow.Controls.Add(disconnectOnExit);
    vpnFlow.Controls.Add(disconnectNote);
    vpnPage.Controls.Add(vpnFlow);
  }

  /// <summary>
  /// RootOf turns the stored value, which may be empty, into the actual folder. When that folder
  /// does not exist, the dialog opens at its parent, or with no initial folder if there is none. A
  /// cancelled dialog or an empty selection changes nothing.
  /// </summary>
  private void OnBrowseVpnFolder(object? sender, EventArgs e) {
    string root = VpnFolders.RootOf(settings.VpnConfigRoot);
    using var dialog = new FolderBrowserDialog {
      Description = UiStrings.iM(),
      ShowNewFolderButton = true,
      SelectedPath = Directory.Exists(root) ? root : Path.GetDirectoryName(root) ?? string.Empty
    };
    if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedPath))
      ApplyVpnConfigRoot(dialog.SelectedPath);
  }

  private void OnCooldownChanged(object? sender, EventArgs e) {
    // The decimal value is truncated to whole minutes before it is compared and stored.
    int minutes = (int)cooldownBox.Value;
    if (updatingVpn || settings.VpnCooldownMinutes == minutes) return;
    settings.VpnCooldownMinutes = minutes;
    onSettingsChanged();
  }

  private void OnDisconnectOnExitChanged(object? sender, EventArgs e) {
    if (updatingVpn || settings.VpnDisconnectOnExit == disconnectOnExit.Checked) return;
    settings.VpnDisconnectOnExit = disconnectOnExit.Checked;
    onSettingsChanged();
  }

  /// <summary>
  /// Pushes every VPN setting into the controls and reloads the server catalogue from the resolved
  /// root. RefreshAll runs this after any settings change.
  /// </summary>
  private void RefreshVpnPage() {
    updatingVpn = true;
    try {
      string root = VpnFolders.RootOf(settings.VpnConfigRoot);
      vpnFolderBox.Text = root;
      // Reset is enabled only when a custom folder is stored. An empty or whitespace value already
      // means the default root.
      resetFolderButton.Enabled = !string.IsNullOrWhiteSpace(settings.VpnConfigRoot);
      // Clamped because assigning a value outside Minimum to Maximum makes NumericUpDown throw. A
      // stored value below the range is displayed as Minimum while the setting itself stays
      // unchanged.
      cooldownBox.Value = Math.Clamp((decimal)settings.VpnCooldownMinutes, cooldownBox.Minimum, cooldownBox.Maximum);
      disconnectOnExit.Checked = settings.VpnDisconnectOnExit;
      (IReadOnlyList<VpnServer> servers, IReadOnlyList<VpnConfigProblem> problems) = VpnCatalog.Load(root);
      // With no servers, the summary uses the Normal style so the message stands out from the
      // muted notes.
      vpnServerSummary.Style = servers.Count == 0 ? LabelStyle.Normal : LabelStyle.Muted;
      if (servers.Count <= 0) {
        // Separates a folder that does not exist from one that exists but yields no servers.
        vpnServerSummary.Text = Directory.Exists(root) ? UiStrings.iN() : UiStrings.im();
      } else {
        // The problem count is appended only when at least one problem was reported.
        string problemText = problems.Count <= 0
          ? UiStrings.L()
          : UiStrings.aK() + problems.Count + UiStrings.iO();
        vpnServerSummary.Text = servers.Count + UiStrings.@in() + problemText;
      }
    } finally {
      updatingVpn = false;
    }
  }

  // ------------------------------------------------------------------
  // Shared helpers
  // ------------------------------------------------------------------

  private static void Wrapping(InfoLabel label) {
    label.AutoSize = true;
    label.MaximumSize = new Size(540, 0);
  }

  /// <summary>
  /// Tabs sit at x 8 with a width of 164, which leaves 8 px on each side of the 180 px rail.
  /// </summary>
  private static void StyleTab(ActionButton tab, string text, int top) {
    tab.Location = new Point(8, top);
    tab.Size = new Size(164, 34);
    tab.State = ButtonState.Tab;
    tab.Text = text;
  }

  private static void Heading(InfoLabel label, string text) {
    label.AutoSize = true;
    label.Location = new Point(20, 20);
    // Each call creates a new Font, and the form disposes all five heading fonts itself in
    // Dispose.
    label.Font = FontSettings.CreateFont(11.5f, FontStyle.Bold);
    label.Text = text;
  }

  private static void Description(InfoLabel label, string text) {
    label.Location = new Point(20, 50);
    label.Size = new Size(540, 40);
    label.Style = LabelStyle.Muted;
    label.Text = text;
  }

  /// <summary>
  /// Exactly one page is visible and exactly one tab is active afterwards. This assumes a page that
  /// is one of the five fields.
  /// </summary>
  private void ShowPanel(Panel page) {
    layoutPage.Visible = page == layoutPage;
    fontPage.Visible = page == fontPage;
    palettePage.Visible = page == palettePage;
    ipPage.Visible = page == ipPage;
    vpnPage.Visible = page == vpnPage;
    layoutTab.Active = page == layoutPage;
    fontTab.Active = page == fontPage;
    paletteTab.Active = page == palettePage;
    ipTab.Active = page == ipPage;
    vpnTab.Active = page == vpnPage;
  }

  /// <summary>
  /// Only tile selection and the note change, so the theme is not reapplied to the control tree.
  /// </summary>
  private void SelectLayout(InterfaceLayout layout) {
    if (settings.Layout == layout) return;
    settings.Layout = layout;
    onSettingsChanged();
    RefreshAll(false);
  }

  private void SelectPalette(ColorScheme palette) {
    // Ignored while the Windows theme is followed. RefreshAll also disables the tiles in that
    // state.
    if (settings.FollowWindowsTheme || string.Equals(settings.Palette, palette.Name, StringComparison.Ordinal)) return;
    settings.Palette = palette.Name;
    onSettingsChanged();
    // A palette change recolours the dialog, so the theme is reapplied to every control.
    RefreshAll(true);
  }

  private void OnFollowWindowsThemeChanged(object? sender, EventArgs e) {
    // RefreshAll assigns Checked, which raises this event again. This check ends that loop.
    if (settings.FollowWindowsTheme == followWindowsTheme.Checked) return;
    settings.FollowWindowsTheme = followWindowsTheme.Checked;
    onSettingsChanged();
    RefreshAll(true);
  }

  private void OnIpControlChanged(object? sender, EventArgs e) {
    // The same echo check applies, because RefreshIpPage assigns ipControl.Checked.
    if (settings.IpControlEnabled == ipControl.Checked) return;
    settings.IpControlEnabled = ipControl.Checked;
    onSettingsChanged();
    RefreshAll(false);
  }

  private void OnConnectClicked(object? sender, EventArgs e) {
    // The relaunch condition is checked again at click time. If it no longer holds, the page
    // refreshes to show the reason and disable the button, and the dialog stays open.
    if (whyCannotRelaunch() != null) {
      RefreshAll(false);
      return;
    }
    IsClosing = true;
    DialogResult = DialogResult.OK;
    Close();
  }

  private void RefreshIpPage() {
    bool enabled = settings.IpControlEnabled;
    ipControl.Checked = enabled;
    ipModeText.Style = LabelStyle.Normal;
    // Chooses one of four texts from the two flags: elevated and enabled.
    ipModeText.Text = elevated
      ? (enabled ? UiStrings.io() : UiStrings.iP())
      : (enabled ? UiStrings.ip() : UiStrings.iQ());
    // The connect row appears only when IP control is on and the process is not already elevated.
    connectRow.Visible = enabled && !elevated;
    string? reason = whyCannotRelaunch();
    connectButton.Enabled = reason == null;
    // With no reason, a fixed hint is shown. Otherwise the reason is placed between two strings.
    connectHint.Text = reason == null ? UiStrings.iR() : UiStrings.iq() + reason + UiStrings.L();
  }

  /// <summary>
  /// Refreshes every page from settings. When reapplyTheme is true, the theme is applied to the
  /// control tree last, so it styles the values just set.
  /// </summary>
  private void RefreshAll(bool reapplyTheme) {
    foreach (var (layout, tile) in layoutTiles)
      tile.Selected = settings.Layout == layout;
    switch (settings.Layout) {
      case InterfaceLayout.Atelier: layoutNote.Text = UiStrings.ir(); break;
      case InterfaceLayout.Epuree: layoutNote.Text = UiStrings.iS(); break;
      default: layoutNote.Text = UiStrings.@is(); break;
    }
    // Palette selection follows the active theme's Name rather than settings.Palette. While the
    // Windows theme is followed, the highlighted tile is whichever preset name matches, with all
    // tiles disabled.
    string current = ThemeManager.GetTheme().Name;
    foreach (var (name, tile) in paletteTiles) {
      tile.Selected = name == current;
      tile.Enabled = !settings.FollowWindowsTheme;
    }
    followWindowsTheme.Checked = settings.FollowWindowsTheme;
    RefreshIpPage();
    RefreshVpnPage();
    RefreshFontPage();
    if (reapplyTheme)
      ThemeManager.ApplyToControlTree(this);
  }

  /// <summary>
  /// Releases the fonts this form created: the five heading fonts, the two glyph fonts and the
  /// current preview font.
  /// </summary>
  protected override void Dispose(bool disposing) {
    if (disposing) {
      layoutHeading.Font.Dispose();
      fontHeading.Font.Dispose();
      paletteHeading.Font.Dispose();
      ipHeading.Font.Dispose();
      vpnHeading.Font.Dispose();
      previewFont?.Dispose();
      smallSizeGlyph.Font.Dispose();
      largeSizeGlyph.Font.Dispose();
    }
    base.Dispose(disposing);
  }

  // ------------------------------------------------------------------
  // Tile painting
  // ------------------------------------------------------------------

  private static void DrawLayoutTile(Graphics g, Rectangle bounds, InterfaceLayout layout) {
    // Paints a miniature of each layout in the current theme. Example for a 172x196 Console tile:
    // the top band is 25.48 px, the left strip is 13.76 px wide and 156.8 px tall, and the right
    // panel is 51.6 px wide. That leaves a canvas from x 13.76 to 120.4.
    ColorScheme theme = ThemeManager.GetTheme();
    using var background = new SolidBrush(theme.Primary);
    using var chrome = new SolidBrush(theme.Border);
    g.FillRectangle(background, bounds);
    float width = bounds.Width;
    float height = bounds.Height;
    RectangleF canvas;
    switch (layout) {
      case InterfaceLayout.Console: {
        var top = new RectangleF(bounds.X, bounds.Y, width, height * 0.13f);
        var left = new RectangleF(bounds.X, top.Bottom, width * 0.08f, height - top.Height - height * 0.07f);
        var right = new RectangleF(bounds.Right - width * 0.3f, top.Bottom, width * 0.3f, left.Height);
        g.FillRectangle(chrome, top);
        g.FillRectangle(chrome, left);
        g.FillRectangle(chrome, right);
        g.FillRectangle(chrome, bounds.X, left.Bottom, width, bounds.Bottom - left.Bottom);
        canvas = RectangleF.FromLTRB(left.Right, top.Bottom, right.Left, left.Bottom);
        DrawPill(g, new RectangleF(bounds.X + width * 0.36f, top.Y + top.Height * 0.25f, width * 0.12f, top.Height * 0.5f), theme.Background, theme.Error);
        DrawPill(g, new RectangleF(bounds.X + width * 0.5f, top.Y + top.Height * 0.25f, width * 0.14f, top.Height * 0.5f), theme.Divider, null);
        // Five bars are spread over the right panel's height minus 16 px of margin. They alternate
        // between 50% and 80% of the panel width and between two colours.
        for (int i = 0; i < 5; i++) {
          float y = right.Y + 8f + i * (right.Height - 16f) / 5f;
          FillBar(g, new RectangleF(right.X + 6f, y, right.Width * (i % 2 == 0 ? 0.5f : 0.8f), 4f), i % 2 == 0 ? theme.SelectionText : theme.Background);
        }
        break;
      }
      case InterfaceLayout.Atelier: {
        // Atelier uses a thinner 9% top band and a 26% wide side list beside the left strip. Its
        // canvas runs to the tile's right edge.
        var top = new RectangleF(bounds.X, bounds.Y, width, height * 0.09f);
        var left = new RectangleF(bounds.X, top.Bottom, width * 0.08f, height - top.Height - height * 0.07f);
        var side = new RectangleF(left.Right, top.Bottom, width * 0.26f, left.Height);
        g.FillRectangle(chrome, top);
        g.FillRectangle(chrome, left);
        g.FillRectangle(chrome, side);
        g.FillRectangle(chrome, bounds.X, left.Bottom, width, bounds.Bottom - left.Bottom);
        canvas = RectangleF.FromLTRB(side.Right, top.Bottom, bounds.Right, left.Bottom);
        // Four short bars are placed across the top band, 12% of the width apart.
        for (int i = 0; i < 4; i++)
          FillBar(g, new RectangleF(bounds.X + 6 + i * width * 0.12f, top.Y + top.Height * 0.35f, width * 0.08f, 3f), theme.SelectionText);
        Color[] markers = { theme.Warning, theme.Success, theme.Info, theme.Focus };
        // Four list rows sit 13 px apart, each with a 5x5 marker in its own status colour.
        for (int i = 0; i < markers.Length; i++) {
          var row = new RectangleF(side.X + 5f, side.Y + 10f + i * 13, side.Width - 10f, 9f);
          FillBar(g, row, theme.Background);
          FillBar(g, new RectangleF(row.X + 2f, row.Y + 2f, 5f, 5f), markers[i]);
        }
        break;
      }
      default:
        // For Epuree, the canvas covers the whole tile and the floating pills are drawn over it
        // afterwards.
        canvas = bounds;
        break;
    }
    // The canvas is drawn after the chrome and before the overlays, so the pills and mini map of
    // Atelier and Epuree sit on top of it.
    DrawCanvas(g, canvas, theme);
    if (layout == InterfaceLayout.Atelier) {
      DrawPill(g, new RectangleF(canvas.Right - width * 0.3f, canvas.Y + 6f, width * 0.26f, height * 0.09f), theme.Border, theme.Error);
      DrawMiniMap(g, canvas, theme);
      return;
    }
    if (layout == InterfaceLayout.Epuree) {
      DrawPill(g, new RectangleF(bounds.X + 6, bounds.Y + 6, width * 0.2f, height * 0.09f), theme.Border, null);
      DrawPill(g, new RectangleF(bounds.X + width * 0.32f, bounds.Y + 6, width * 0.4f, height * 0.09f), theme.Border, theme.Error);
      DrawPill(g, new RectangleF(bounds.X + 6, bounds.Bottom - height * 0.13f - 6f, width * 0.26f, height * 0.13f), theme.Border, null);
      DrawMiniMap(g, canvas, theme);
    }
  }

  /// <summary>
  /// Also paints the palette tiles with each preset's own colours, so those tiles preview palettes
  /// other than the active one. Example for a 172x110 area: each node is 41.28x17.6 and the centre
  /// line is at y + 46.2. The upper node rises by 11 and the lower node drops by 22. Anti-aliasing
  /// is left on for the graphics object after this call.
  /// </summary>
  private static void DrawCanvas(Graphics g, RectangleF area, ColorScheme theme) {
    using (var fill = new SolidBrush(theme.Accent)) {
      g.FillRectangle(fill, area);
    }
    using (var dots = new SolidBrush(theme.AccentEdge)) {
      // Single-pixel dots form a grid with a 9 px pitch, starting 4 px in from the top-left
      // corner.
      for (float x = area.X + 4f; x < area.Right; x += 9f) {
        for (float y = area.Y + 4f; y < area.Bottom; y += 9f) {
          g.FillRectangle(dots, x, y, 1f, 1f);
        }
      }
    }
    float nodeWidth = Math.Max(14f, area.Width * 0.24f);
    float nodeHeight = Math.Max(9f, area.Height * 0.16f);
    float middle = area.Y + area.Height * 0.42f;
    var source = new RectangleF(area.X + area.Width * 0.08f, middle - nodeHeight / 2f, nodeWidth, nodeHeight);
    var upper = new RectangleF(area.X + area.Width * 0.5f, middle - nodeHeight / 2f - area.Height * 0.1f, nodeWidth, nodeHeight);
    var lower = new RectangleF(area.X + area.Width * 0.5f, middle - nodeHeight / 2f + area.Height * 0.2f, nodeWidth, nodeHeight);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    using (var dashed = new Pen(theme.LinkVisited, 1.6f) { DashStyle = DashStyle.Dash }) {
      // Both curves leave the source horizontally and enter their target horizontally, using
      // control points 12 px beyond each end.
      g.DrawBezier(dashed, source.Right, source.Y + nodeHeight / 2f, source.Right + 12f, source.Y + nodeHeight / 2f,
        upper.X - 12f, upper.Y + nodeHeight / 2f, upper.X, upper.Y + nodeHeight / 2f);
    }
    using (var solid = new Pen(theme.Hover, 1.2f)) {
      g.DrawBezier(solid, source.Right, source.Y + nodeHeight / 2f, source.Right + 12f, source.Y + nodeHeight / 2f,
        lower.X - 12f, lower.Y + nodeHeight / 2f, lower.X, lower.Y + nodeHeight / 2f);
    }
    DrawNode(g, source, theme, theme.Warning, false);
    DrawNode(g, upper, theme, theme.Focus, true);
    DrawNode(g, lower, theme, theme.Success, false);
  }

  /// <summary>
  /// The node is a rounded rectangle with a 2.5 radius. A coloured header band covers its top 36%.
  /// </summary>
  private static void DrawNode(Graphics g, RectangleF bounds, ColorScheme theme, Color header, bool selected) {
    using GraphicsPath path = RoundedPaths.CreateRoundedPath(bounds, 2.5f);
    using (var body = new SolidBrush(selected ? theme.ShadowTint() : theme.Surface)) {
      g.FillPath(body, path);
    }
    // The graphics state is saved, and the clip is narrowed to the rounded path so the band's
    // corners follow the rounding. The state is restored before the border is drawn.
    GraphicsState state = g.Save();
    g.SetClip(path, CombineMode.Intersect);
    using (var band = new SolidBrush(header)) {
      g.FillRectangle(band, bounds.X, bounds.Y, bounds.Width, bounds.Height * 0.36f);
    }
    g.Restore(state);
    using var border = new Pen(selected ? theme.LinkVisited : theme.SurfaceText, selected ? 1.6f : 1f);
    g.DrawPath(border, path);
  }

  /// <summary>
  /// The frame is 28% by 22% of the canvas, inset 5 px from the canvas's bottom-right corner.
  /// Inside it, a viewport rectangle covers 60% of the frame's width.
  /// </summary>
  private static void DrawMiniMap(Graphics g, RectangleF canvas, ColorScheme theme) {
    var frame = new RectangleF(canvas.Right - canvas.Width * 0.28f - 5f, canvas.Bottom - canvas.Height * 0.22f - 5f,
      canvas.Width * 0.28f, canvas.Height * 0.22f);
    DrawPill(g, frame, theme.Border, null, 2.5f);
    using var viewport = new Pen(theme.Divider, 1f);
    g.DrawRectangle(viewport, frame.X + 3f, frame.Y + 3f, frame.Width * 0.6f, frame.Height - 6f);
  }

  /// <summary>
  /// Without a radius, half the height is used, which gives fully round ends. The outline always
  /// uses the active theme's Foreground, whatever the fill. The optional dot is half the height,
  /// starts 30% of the height in from the left, and is centred vertically.
  /// </summary>
  private static void DrawPill(Graphics g, RectangleF bounds, Color fill, Color? dot, float? radius = null) {
    g.SmoothingMode = SmoothingMode.AntiAlias;
    using GraphicsPath path = RoundedPaths.CreateRoundedPath(bounds, radius ?? bounds.Height / 2f);
    using (var brush = new SolidBrush(fill)) {
      g.FillPath(brush, path);
    }
    using (var pen = new Pen(ThemeManager.GetTheme().Foreground)) {
      g.DrawPath(pen, path);
    }
    if (dot.HasValue) {
      float size = bounds.Height * 0.5f;
      using var dotBrush = new SolidBrush(dot.Value);
      g.FillEllipse(dotBrush, bounds.X + bounds.Height * 0.3f, bounds.Y + (bounds.Height - size) / 2f, size, size);
    }
  }

  private static void FillBar(Graphics g, RectangleF bounds, Color color) {
    using GraphicsPath path = RoundedPaths.CreateRoundedPath(bounds, Math.Min(2f, bounds.Height / 2f));
    using var brush = new SolidBrush(color);
    g.FillPath(brush, path);
  }
}
