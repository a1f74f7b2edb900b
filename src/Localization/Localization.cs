/*
 * Returns German or English text depending on the active language. Translate looks up the German
 * source string in an ordinal table and falls back to the German itself when no English entry
 * exists. Capture renders a text twice, once per language, by overriding the language for the
 * current thread. It stores both results in a LocalText, which picks one on every read. Describe
 * installs providers that translate on each call, so addon names follow later language changes.
 */
using System;
using System.Collections.Generic;
using Welvavia.REPO.Core;

namespace Welvavia.REPO.Localization
{
    internal static class Localizer
    {
        /// <summary>
        /// Per-thread override that Capture sets; null means the core API language applies. Being
        /// thread-static, one thread's capture never changes another thread's language.
        /// </summary>
        [ThreadStatic] private static string captureLanguage;
        internal static string Language { get { return captureLanguage ?? CoreApi.Language; } }
        /// <summary>
        /// Only the exact code "de" yields German; any other value, including null, gets English or
        /// the German fallback.
        /// </summary>
        internal static string Translate(string german) { return Language == "de" ? german : English(german); }
        /// <summary>
        /// A missing key and a null entry both return the German input unchanged, so an
        /// untranslated string still displays.
        /// </summary>
        internal static string English(string german) { string value; return Translations.TryGetValue(german, out value) && value != null ? value : german; }
        /// <summary>
        /// Shows both languages on two lines whatever the current setting.
        /// </summary>
        internal static string Help(string german) { return "DE: " + german + "\nEN: " + English(german); }
        internal static LocalText Capture(Func<string> render)
        {
            // The previous override is restored in finally, so nested Capture calls and exceptions
            // from render leave the outer language intact.
            string old = captureLanguage;
            // render is called twice, seeing "de" and then "en". The two results differ only if
            // render builds its text through Language-dependent calls such as Translate.
            try { captureLanguage = "de"; string german = render(); captureLanguage = "en"; return new LocalText(german, render()); }
            finally { captureLanguage = old; }
        }
        internal static AddonDefinition Describe(AddonDefinition definition, string name, string description)
        {
            // The delegates capture the German strings and translate on each call, not once here.
            definition.NameProvider = delegate { return Translate(name); };
            definition.DescriptionProvider = delegate { return Translate(description); };
            return definition;
        }
        /// <summary>
        /// Keys are German source strings matched ordinally, so case and punctuation must match
        /// exactly. A duplicate key makes the collection initializer throw when the class
        /// initializes.
        /// </summary>
        internal static readonly Dictionary<string, string> Translations = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Gegner","Enemy"},
            {"Gegner-Lebensanzeige lokal aktivieren.","Enable the local enemy health display."},
            {"Gebündelte Schadenszahlen anzeigen. Ohne NM-Host nur vom Spiel gemeldeter Rohschaden.","Show combined damage numbers. Without an NM host, only raw damage reported by the game is available."},
            {"Lebensanzeige dauerhaft; aus: nach Spawn oder Änderung für die eingestellte Dauer.","Show health permanently; when off, show it for the configured duration after spawning or a change."},
            {"Gegnernamen anzeigen.","Show enemy names."},
            {"Balken, Zahlen oder beides.","Bar, numbers or both. BalkenUndZahlen = both; NurBalken = bar only; NurZahlen = numbers only."},
            {"Maximale Entfernung in Metern.","Maximum distance in meters."},
            {"Größe der Anzeige.","Display size."},
            {"Anzeigedauer, wenn Dauerhaft aus ist.","Display duration when permanent display is disabled."},
            {"Zeit für zusammengefasste Schadenszahlen.","Duration of combined damage numbers."},
            {"Zusätzlicher Höhenversatz über dem Gegner.","Additional height offset above the enemy."},
            {"Normale Balkenfarbe.","Normal health bar color."},
            {"Balkenfarbe unter 30 Prozent.","Health bar color below 30 percent."},
            {"Farbe für Namen und Lebenszahlen.","Color of names and health numbers."},
            {"Schaden","Damage"},
            {"Farbe der Schadenszahlen.","Damage number color."},
            { "Gegner-Info","Enemy Info"},
            {"Schadenszahlen und Gegnerleben; bestätigte HP vom NM-Host für Gäste.","Damage numbers and enemy health; confirmed HP from the NM host for guests."},
            {"Original REPO MOD ist ebenfalls geladen. Bitte einen der beiden Anzeigemods entfernen und das Spiel neu starten.","The original REPO MOD is also loaded. Remove one of the two display mods and restart the game."},
            {"Gegneranzeige angehalten: ","Enemy display stopped: "},
            {"GEGNER-INFO","ENEMY INFO"},
            {"Anzeige wird vorbereitet.","Preparing display."},
            {"Host: tatsächliche HP und tatsächlicher Schaden.","Host: actual HP and actual damage."},
            {"Gast: bestätigte HP vom NM-Host.","Guest: confirmed HP from the NM host."},
            {"Gast: HP unbekannt. Ohne NM-Host zeigen Schadenszahlen nur gemeldeten Rohschaden (~).","Guest: HP unknown. Without an NM host, damage numbers only show reported raw damage (~)."},
            {"Lebensanzeige aktiv","Enable health display"},
            {"Schadenszahlen anzeigen","Show damage numbers"},
            {"Lebensanzeige dauerhaft","Show health permanently"},
            {"Gegnernamen anzeigen","Show enemy names"},
            { "Darstellung: ","Display: "},
            {" · wechseln"," · change"},
            {"Reichweite (Meter)","Range (meters)"},
            {"Größe","Size"},
            {"Lebensanzeige (Sekunden)","Health display (seconds)"},
            {"Schadenszahlen (Sekunden)","Damage numbers (seconds)"},
            {"Zusätzliche Höhe (Meter)","Additional height (meters)"},
            {"Balken","Bar"},
            {"Wenig Leben","Low health"},
            {"Speicherung automatisch. Änderungen gelten für deine Anzeige. Die Übertragung an passende Gäste bleibt unabhängig von deinen Anzeige-Schaltern aktiv. Veraltete oder fehlende HP werden als ? angezeigt. Gegner mit vollständig eigenem Lebenssystem benötigen einen Adapter.","Saved automatically. Changes affect your display. Transmission to compatible guests stays active independently of your display switches. Stale or missing HP appears as ?. Enemies with a completely custom health system require an adapter."},
            {" · Rot / Grün / Blau"," · Red / Green / Blue"}, {"BalkenUndZahlen","Bar and numbers"},{"NurBalken","Bar only"},{"NurZahlen","Numbers only"}
        };
    }
    /// <summary>
    /// Holds a German and an English version of one text and resolves to one of them when read.
    /// </summary>
    internal sealed class LocalText
    {
        private readonly string de,en;
        internal LocalText(string german,string english){de=german;en=english;}
        /// <summary>
        /// Chooses by the language at the moment of the call, so a LocalText built once follows
        /// later language changes.
        /// </summary>
        public override string ToString() { return Localizer.Language == "de" ? de : en; }
        /// <summary>
        /// Length measures the currently selected variant, so it can change with the language.
        /// </summary>
        internal int Length { get { return ToString().Length; } }
        public static implicit operator string(LocalText value) { return value.ToString(); }
        /// <summary>
        /// A plain string becomes a LocalText with the same text in both slots, so its output never
        /// changes with the language.
        /// </summary>
        public static implicit operator LocalText(string value) { return new LocalText(value, value); }
    }
}
