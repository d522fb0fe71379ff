/*
 * Supplies UI text in French or English from a fixed key table and switches all bound text at once
 * when Language changes. One shared instance serves XAML bindings through the string indexer and
 * code-behind through T. Setting Language raises change notifications for the indexer and the
 * derived flags, so bound controls read their strings again. Lookups never throw, because unknown
 * keys are returned unchanged.
 */
namespace rpGUARD.Localization;

using System.Collections.Generic;
using System.ComponentModel;

/// <summary>
/// Two-language (French / English) localization, default French. Bound per-key via
/// indexer, e.g. {Binding Source={x:Static loc:Loc.Current}, Path=[Btn_Start]}.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// Created once with the type; XAML bindings and T both read this instance, so a language
    /// change made here reaches every screen.
    /// </summary>
    public static Loc Current { get; } = new();

    /// <summary>
    /// Starts at the enum's default value; nothing in this class sets it before first use.
    /// </summary>
    private Lang _lang;
    /// <summary>
    /// Subscribers receive the indexer, Language and flag notifications raised by the Language
    /// setter.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    public Lang Language
    {
        get => _lang;
        set
        {
            // Setting the same language again raises nothing, so applying a saved choice a second
            // time causes no refresh.
            if (_lang == value) return;
            _lang = value;
            // "Item[]" is the WPF property name for the indexer; raising it makes every [Key]
            // binding fetch its string again in the new language.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
            // IsFr and IsEn are computed from _lang and have no setter of their own, so their
            // change must be announced here.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFr)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEn)));
        }
    }

    public bool IsFr => _lang == Lang.Fr;
    public bool IsEn => _lang == Lang.En;

    /// <summary>
    /// Switches between the two languages through the setter, so the same notifications fire as for
    /// a direct assignment.
    /// </summary>
    public void Toggle() => Language = _lang == Lang.Fr ? Lang.En : Lang.Fr;

    /// <summary>
    /// Keys use the dictionary's default ordinal, case-sensitive comparison, so "btn_start" does
    /// not find "Btn_Start".
    /// </summary>
    public string this[string key]
    {
        get
        {
            // TryGetValue needs a single lookup and avoids KeyNotFoundException for unknown keys.
            if (Map.TryGetValue(key, out var pair))
            {
                // Any language other than Fr reads the English entry.
                return _lang == Lang.Fr ? pair.Fr : pair.En;
            }
            // A missing key returns the key text itself, so a typo shows up in the UI as the raw
            // key rather than as an exception or a blank.
            return key;
        }
    }

    /// <summary>Returns the localized string for the current language (used by code-behind).</summary>
    public static string T(string key) => Current[key];

    /// <summary>
    /// Each entry is a (Fr, En) tuple in that order, and swapping the two puts French text into the
    /// English UI. Keys carry a prefix for each screen. Strings fetched through T are read once,
    /// when it is called, and stay in that language after a later switch, unlike indexer bindings.
    /// </summary>
    private static readonly Dictionary<string, (string Fr, string En)> Map = new()
    {
        // App
        ["App_Title"] = ("rpGUARD", "rpGUARD"),
        ["App_Subtitle"] = ("Reverse Proxy GUARD", "Reverse Proxy GUARD"),

        // Nav
        ["Nav_Dashboard"] = ("Tableau de bord", "Dashboard"),
        ["Nav_Listeners"] = ("Ecouteurs / TLS", "Listeners / TLS"),
        ["Nav_Upstreams"] = ("Backends", "Upstreams"),
        ["Nav_Routes"] = ("Routes", "Routes"),
        ["Nav_Security"] = ("Securite", "Security"),
        ["Nav_Ml"] = ("Detection ML", "ML detection"),
        ["Nav_Logs"] = ("Journaux", "Logs"),
        ["Nav_About"] = ("A propos", "About"),

        // Buttons
        ["Btn_Start"] = ("Demarrer", "Start"),
        ["Btn_Stop"] = ("Arreter", "Stop"),
        ["Btn_Save"] = ("Enregistrer la configuration", "Save configuration"),
        ["Btn_Reload"] = ("Recharger", "Reload"),
        ["Btn_Add"] = ("Ajouter", "Add"),
        ["Btn_Remove"] = ("Supprimer", "Remove"),
        ["Btn_Clear"] = ("Effacer", "Clear"),

        // Engine state
        ["State_Stopped"] = ("Arrete", "Stopped"),
        ["State_Running"] = ("En service", "Running"),
        ["State_Faulted"] = ("En erreur", "Faulted"),

        // Dashboard
        ["Dash_Status"] = ("Etat du moteur", "Engine state"),
        ["Dash_Uptime"] = ("Duree de service", "Uptime"),
        ["Dash_Total"] = ("Requetes totales", "Total requests"),
        ["Dash_Forwarded"] = ("Requetes relayees", "Forwarded"),
        ["Dash_Blocked"] = ("Requetes bloquees", "Blocked"),
        ["Dash_Rps"] = ("Requetes / s", "Requests / s"),
        ["Dash_Backends"] = ("Sante des backends", "Backend health"),
        ["Dash_Blocks"] = ("Blocages par cause", "Blocks by reason"),
        ["Dash_NoBackends"] = ("Aucun backend configure", "No backends configured"),

        // Listeners / TLS
        ["Listen_Title"] = ("Ecouteurs et TLS", "Listeners and TLS"),
        ["Listen_Port"] = ("Port", "Port"),
        ["Listen_Tls"] = ("TLS", "TLS"),
        ["Listen_Cert"] = ("Certificat (PEM)", "Certificate (PEM)"),
        ["Listen_Key"] = ("Cle (PEM)", "Key (PEM)"),
        ["Listen_Redirect"] = ("Rediriger vers HTTPS", "Redirect to HTTPS"),

        // Upstreams
        ["Up_Title"] = ("Backends (upstreams)", "Upstreams"),
        ["Up_Name"] = ("Nom", "Name"),
        ["Up_Servers"] = ("Serveurs", "Servers"),
        ["Up_Host"] = ("Hote (host:port)", "Host (host:port)"),
        ["Up_Weight"] = ("Poids", "Weight"),
        ["Up_HealthPath"] = ("Chemin de sante", "Health path"),
        ["Up_HealthInterval"] = ("Intervalle", "Interval"),
        ["Up_SelectHint"] = ("Selectionnez un backend pour editer ses serveurs", "Select an upstream to edit its servers"),

        // Routes
        ["Route_Title"] = ("Routes", "Routes"),
        ["Route_Host"] = ("Hote", "Host"),
        ["Route_Paths"] = ("Chemins", "Paths"),
        ["Route_Path"] = ("Chemin", "Path"),
        ["Route_Upstream"] = ("Backend", "Upstream"),
        ["Route_Rate"] = ("Limite (ex: 100/minute)", "Rate limit (e.g. 100/minute)"),
        ["Route_SelectHint"] = ("Selectionnez une route pour editer ses chemins", "Select a route to edit its paths"),

        // Security
        ["Sec_Title"] = ("Securite", "Security"),
        ["Sec_GlobalRate"] = ("Limite globale (ex: 100/minute)", "Global rate limit (e.g. 100/minute)"),
        ["Sec_Waf"] = ("Pare-feu applicatif (WAF)", "Web Application Firewall (WAF)"),
        ["Sec_WafEnabled"] = ("WAF actif", "WAF enabled"),
        ["Sec_WafMode"] = ("Mode (block / log)", "Mode (block / log)"),
        ["Sec_Sqli"] = ("Injection SQL", "SQL injection"),
        ["Sec_Xss"] = ("XSS", "XSS"),
        ["Sec_Traversal"] = ("Traversee de repertoire", "Path traversal"),
        ["Sec_Rfi"] = ("Inclusion de fichier distant", "Remote file inclusion"),
        ["Sec_Scanner"] = ("User-agents de scanners", "Scanner user-agents"),
        ["Sec_Ddos"] = ("Protection DDoS", "DDoS protection"),
        ["Sec_EarlyReject"] = ("Rejet des donnees anticipees", "Early-data reject"),
        ["Sec_PerIp"] = ("Connexions max par IP", "Max connections per IP"),
        ["Sec_MemShed"] = ("Delestage memoire (octets)", "Memory shed (bytes)"),
        ["Sec_Jail"] = ("Duree de bannissement (s)", "Jail cooldown (s)"),
        ["Sec_Honeypot"] = ("Pot de miel", "Honeypot"),
        ["Sec_HpEnabled"] = ("Pot de miel actif", "Honeypot enabled"),
        ["Sec_HpAction"] = ("Action (block / tarpit / labyrinth)", "Action (block / tarpit / labyrinth)"),
        ["Sec_Geo"] = ("Geo / CIDR", "Geo / CIDR"),
        ["Sec_AllowCidr"] = ("CIDR autorises (un par ligne)", "Allowed CIDRs (one per line)"),
        ["Sec_DenyCidr"] = ("CIDR bloques (un par ligne)", "Blocked CIDRs (one per line)"),

        // ML
        ["Ml_Title"] = ("Detection d'anomalies ML", "ML anomaly detection"),
        ["Ml_Enabled"] = ("Detection ML active", "ML detection enabled"),
        ["Ml_Mode"] = ("Mode (block / log)", "Mode (block / log)"),
        ["Ml_Threshold"] = ("Seuil d'anomalie (0..1)", "Anomaly threshold (0..1)"),
        ["Ml_Note"] = ("Scoreur d'anomalies autonome (base de reference, sans modele externe).", "Self-contained anomaly scorer (baseline, no external model)."),

        // Logs
        ["Logs_Title"] = ("Journaux en direct", "Live logs"),
        ["Logs_Empty"] = ("En attente d'evenements...", "Waiting for events..."),

        // About
        ["About_Title"] = ("A propos d'rpGUARD", "About rpGUARD"),
        ["About_Desc"] = ("Reverse proxy oriente securite, reecriture .NET autonome du moteur Aenebris. " +
                          "WAF, protection DDoS, limitation de debit, repartition de charge, sante des backends, geo/CIDR, pot de miel et scoring ML, le tout pilotable depuis cette fenetre.",
                          "Security-first reverse proxy, a self-contained .NET rewrite of the Aenebris engine. " +
                          "WAF, DDoS protection, rate limiting, load balancing, backend health, geo/CIDR, honeypot and ML scoring, all driven from this window."),
        ["About_Features"] = ("Fonctionnalites", "Features"),
        ["About_Version"] = ("Version", "Version"),
        ["About_Developer"] = ("Developpeur", "Developer"),

        // Misc
        ["Saved"] = ("Configuration enregistree", "Configuration saved"),
    };
}
