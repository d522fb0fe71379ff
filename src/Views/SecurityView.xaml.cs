/*
 * Maps the security settings of the shared config to form controls and back. Populate copies each
 * section into the controls. OnSave reads them back, turning blank text into null or a default
 * mode and parsing numbers and CIDR lists, then calls AppState.Save. EnsureSections is called
 * before Populate, which dereferences the Waf, Ddos, Honeypot and Geo sections without null
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using rpGUARD.Dialogs;
using rpGUARD.Localization;
using rpGUARD.Models;

namespace rpGUARD.Views;

/// <summary>
/// Security section: global rate limit, WAF, L7 DDoS, honeypot, geo.
/// </summary>
public partial class SecurityView : UserControl
{
    private readonly AppState _state = AppState.Instance;

    public SecurityView()
    {
        InitializeComponent();
        DataContext = Loc.Current;
        _state.EnsureSections();
        Populate();
    }

    private void Populate()
    {
        var cfg = _state.Config;

        GlobalRate.Text = cfg.RateLimit ?? "";

        var waf = cfg.Waf;
        WafEnabled.IsChecked = waf.Enabled;
        WafMode.Text = waf.Mode;
        Sqli.IsChecked = waf.Sqli;
        Xss.IsChecked = waf.Xss;
        Traversal.IsChecked = waf.PathTraversal;
        Rfi.IsChecked = waf.RemoteFileInclusion;
        Scanner.IsChecked = waf.ScannerUserAgents;

        var ddos = cfg.Ddos;
        EarlyReject.IsChecked = ddos.EarlyDataReject;
        // Unset numeric limits show as empty boxes, matching OnSave, which turns empty or
        // unparsable text back into null.
        PerIp.Text = ddos.PerIpConnections?.ToString() ?? "";
        MemShed.Text = ddos.MemoryShedBytes?.ToString() ?? "";
        Jail.Text = ddos.JailCooldownSeconds?.ToString() ?? "";

        var hp = cfg.Honeypot;
        HpEnabled.IsChecked = hp.Enabled;
        HpAction.Text = hp.Action;

        var geo = cfg.Geo;
        // Each CIDR goes on its own line; SplitLines reverses this on save.
        AllowCidr.Text = string.Join(Environment.NewLine, geo.AllowCidrs);
        DenyCidr.Text = string.Join(Environment.NewLine, geo.DenyCidrs);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var cfg = _state.Config;

        // Blank rate-limit text is stored as null rather than as an empty string.
        cfg.RateLimit = string.IsNullOrWhiteSpace(GlobalRate.Text) ? null : GlobalRate.Text.Trim();

        var waf = cfg.Waf;
        waf.Enabled = WafEnabled.IsChecked == true;
        // An empty mode falls back to "block"; the honeypot action below does the same.
        waf.Mode = string.IsNullOrWhiteSpace(WafMode.Text) ? "block" : WafMode.Text.Trim();
        waf.Sqli = Sqli.IsChecked == true;
        waf.Xss = Xss.IsChecked == true;
        waf.PathTraversal = Traversal.IsChecked == true;
        waf.RemoteFileInclusion = Rfi.IsChecked == true;
        waf.ScannerUserAgents = Scanner.IsChecked == true;

        var ddos = cfg.Ddos;
        ddos.EarlyDataReject = EarlyReject.IsChecked == true;
        // Text such as "abc" or "1.5" fails to parse and clears the limit to null instead of
        // keeping the old value.
        ddos.PerIpConnections = ParseIntOrNull(PerIp.Text);
        ddos.MemoryShedBytes = ParseLongOrNull(MemShed.Text);
        ddos.JailCooldownSeconds = ParseIntOrNull(Jail.Text);

        var hp = cfg.Honeypot;
        hp.Enabled = HpEnabled.IsChecked == true;
        hp.Action = string.IsNullOrWhiteSpace(HpAction.Text) ? "block" : HpAction.Text.Trim();

        var geo = cfg.Geo;
        geo.AllowCidrs = SplitLines(AllowCidr.Text);
        geo.DenyCidrs = SplitLines(DenyCidr.Text);

        _state.Save();
        GuardDialog.Info(Loc.T("Saved"));
    }

    /// <summary>
    /// Uses the current culture's integer parsing; a null input stays null through s?.Trim(), so
    /// TryParse fails and the result is null.
    /// </summary>
    private static int? ParseIntOrNull(string s) =>
        int.TryParse(s?.Trim(), out var v) ? v : null;

    private static long? ParseLongOrNull(string s) =>
        long.TryParse(s?.Trim(), out var v) ? v : null;

    private static List<string> SplitLines(string text)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return list;
        foreach (var line in text.Split('\n'))
        {
            var t = line.Trim();
            if (t.Length > 0) list.Add(t);
        }

        return list;
    }
}
