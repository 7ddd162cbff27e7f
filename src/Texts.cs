/*
 * Holds the UI strings in German and English and picks one language for each lookup. Get asks
 * Language, which returns de unless the build allows switching and a per-user language file
 * contains en, and then formats the template with any arguments. German is the base, so a key
 * missing in English falls back to German, and a key missing in German throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

// The bridge's own language.
internal static class Texts
{
    /// <summary>
    /// The full key set; Get and All index it directly, so every key passed to them must exist
    /// here.
    /// </summary>
    private static readonly Dictionary<string, string> De = new Dictionary<string, string>
    {
        { "menu.open",       "Praxisbrücke öffnen" },
        { "menu.display",    "Patientenanzeige öffnen" },
        { "display.title",   "Patientenanzeige" },
        { "call.title",      "Support-Anruf · Praxisbrücke" },
        { "auth.title",      "Passkey hinzufügen · FastDoc-Konto" },
        { "lock.prompt",     "Praxisbrücke entsperren" },
        { "lock.enablePrompt", "App-Sperre der Praxisbrücke einschalten" },
        { "menu.check",      "Nach Updates suchen" },
        { "menu.install",    "Update auf {0} installieren" },
        { "menu.quit",       "Beenden" },
        { "server.missing",  "praxisbruecke-server.exe fehlt neben dieser App." },
        { "payload.failed",  "Die Praxisbrücke konnte ihre Dateien nicht auspacken: {0}" },
        { "server.notUp",    "Der Dienst antwortet noch nicht. Bitte gleich noch einmal öffnen." },
        { "window.startingTitle", "Praxisbrücke startet noch" },
        { "window.startingText",  "Der Dienst antwortet noch nicht. Bitte das Fenster schließen und gleich noch einmal öffnen." },
        { "window.failed",   "Das Fenster konnte nicht geladen werden." },
        { "update.available","Version {0} ist verfügbar. Zum Installieren hier klicken." },
        { "update.current",  "Version {0} ist aktuell." },
        { "update.ask",      "Version {0} installieren? Die Praxisbrücke startet dafür kurz neu." },
        { "update.loading",  "Update wird geladen …" },
        { "update.admin",    "Das Update braucht Administratorrechte." },
        { "update.failed",   "Update fehlgeschlagen: {0}" },
        { "update.rolledBack","Das Update konnte nicht installiert werden und wurde zurückgenommen." },
        { "shell.verb",      "Mit FastDoc signieren" },
        { "shell.sendTo",    "FastDoc (signieren)" },
        { "send.missing",    "fastdoc-send.exe fehlt neben dieser App." },
        { "send.failed",     "Senden fehlgeschlagen: {0}" },
    };

    /// <summary>
    /// Same keys as De; an entry could be left out, since lookups would fall back to the German
    /// text.
    /// </summary>
    private static readonly Dictionary<string, string> En = new Dictionary<string, string>
    {
        { "menu.open",       "Open Praxisbrücke" },
        { "menu.display",    "Open patient display" },
        { "display.title",   "Patient display" },
        { "call.title",      "Support call · Praxisbrücke" },
        { "auth.title",      "Add passkey · FastDoc account" },
        { "lock.prompt",     "Unlock the Praxisbrücke" },
        { "lock.enablePrompt", "Turn on the Praxisbrücke app lock" },
        { "menu.check",      "Check for updates" },
        { "menu.install",    "Install update {0}" },
        { "menu.quit",       "Quit" },
        { "server.missing",  "praxisbruecke-server.exe is missing next to this app." },
        { "payload.failed",  "The Praxisbrücke could not unpack its files: {0}" },
        { "server.notUp",    "The service is not answering yet. Please open it again in a moment." },
        { "window.startingTitle", "Praxisbrücke is still starting" },
        { "window.startingText",  "The service is not answering yet. Please close the window and open it again in a moment." },
        { "window.failed",   "The window could not be loaded." },
        { "update.available","Version {0} is available. Click here to install." },
        { "update.current",  "Version {0} is up to date." },
        { "update.ask",      "Install version {0}? The Praxisbrücke restarts briefly." },
        { "update.loading",  "Downloading the update …" },
        { "update.admin",    "The update needs administrator rights." },
        { "update.failed",   "Update failed: {0}" },
        { "update.rolledBack","The update could not be installed and was rolled back." },
        { "shell.verb",      "Sign with FastDoc" },
        { "shell.sendTo",    "FastDoc (sign)" },
        { "send.missing",    "fastdoc-send.exe is missing next to this app." },
        { "send.failed",     "Sending failed: {0}" },
    };

    /// <summary>
    /// Language is evaluated on every call, so a change to the language file applies from the next
    /// lookup. Get("menu.install", "2.1") in English yields "Install update 2.1"; without arguments
    /// the template is returned unformatted.
    /// </summary>
    public static string Get(string key, params object[] args)
    {
        string template;
        if (Language() != "en" || !En.TryGetValue(key, out template))
        {
            template = De[key];
        }
        return args.Length == 0 ? template : string.Format(template, args);
    }

    // Every variant of a text, whatever the language is set to right now.
    public static string[] All(string key)
    {
        // Always two entries, German then English, with German repeated when no English text
        // exists, so a caller can match text written in either language.
        return new[] { De[key], En.ContainsKey(key) ? En[key] : De[key] };
    }

    public static string Language()
    {
        // A build that disables the switch is German only, whatever the file says.
        if (!SwitchEnabled())
        {
            return "de";
        }

        try
        {
            // The setting lives per user under roaming application data; only the content en,
            // after trimming, selects English, and anything else, read errors included, gives de.
            string path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "FastDoc", "Praxisbruecke", "language");
            if (System.IO.File.Exists(path) && System.IO.File.ReadAllText(path).Trim() == "en")
            {
                return "en";
            }
        }
        catch (Exception)
        {
        }
        return "de";
    }

    // Whether the app is the multilingual build at all.
    private static bool SwitchEnabled()
    {
        // The first LanguageSwitch metadata attribute decides, and only the exact value "true"
        // enables switching; a build without the attribute counts as switchable.
        foreach (AssemblyMetadataAttribute attribute in
            Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
        {
            if (attribute.Key == "LanguageSwitch")
            {
                return attribute.Value == "true";
            }
        }
        return true;
    }
}
