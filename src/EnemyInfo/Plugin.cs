/*
 * Hosts the enemy display as a BepInEx plug-in. Awake binds fourteen settings in one section, each
 * with a help text from Help, then builds the runtime and the HUD around the plug-in itself. Each
 * frame Update ticks the runtime and hands it to the HUD, and OnGUI only draws what that update
 * prepared. The runtime is disposed when the plug-in is destroyed or when Fail stops it.
 */
using BepInEx; using BepInEx.Configuration; using System; using UnityEngine; using static Welvavia.REPO.Localization.Localizer;
namespace Welvavia.REPO.EnemyInfo
{
    internal enum HealthDisplay { BalkenUndZahlen, NurBalken, NurZahlen }
    [BepInPlugin("welvavia.repo.enemyinfo", "Gegner-Info", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string Section = "Gegner-Info";
        /// <summary>
        /// Internal so that the runtime, the HUD and the tests can read and set them; the tests
        /// switch Mode between two draws and see the change.
        /// </summary>
        internal ConfigEntry<bool> Show, Damage, Always, Names; internal ConfigEntry<HealthDisplay> Mode; internal ConfigEntry<float> Range, Scale, Height; internal ConfigEntry<Color> TextColor, BarColor, LowColor, DamageColor;
        private ConfigEntry<float> healthSeconds, damageSeconds;
        internal float HealthDuration => healthSeconds.Value; internal float DamageDuration => damageSeconds.Value;
        private EnemyRuntime runtime; private EnemyHud hud;
        private void Awake()
        {
            // Help yields a DE line and an EN line, which the settings file writes as two ## lines
            // above the key.
            Show = Config.Bind(Section, "Lebensanzeige aktiv", true, Help("Gegner-Lebensanzeige lokal aktivieren."));
            Damage = Config.Bind(Section, "Schadenszahlen anzeigen", true, Help("Gebündelte Schadenszahlen anzeigen. Ohne NM-Host nur vom Spiel gemeldeter Rohschaden."));
            Always = Config.Bind(Section, "Lebensanzeige dauerhaft", false, Help("Lebensanzeige dauerhaft; aus: nach Spawn oder Änderung für die eingestellte Dauer."));
            Names = Config.Bind(Section, "Gegnernamen anzeigen", true, Help("Gegnernamen anzeigen."));
            Mode = Config.Bind(Section, "Darstellung", HealthDisplay.BalkenUndZahlen, Help("Balken, Zahlen oder beides."));
            Range = Config.Bind(Section, "Reichweite (Meter)", 30f, Help("Maximale Entfernung in Metern."));
            Scale = Config.Bind(Section, "Größe", 1f, Help("Größe der Anzeige."));
            healthSeconds = Config.Bind(Section, "Lebensanzeige (Sekunden)", 5f, Help("Anzeigedauer, wenn Dauerhaft aus ist."));
            damageSeconds = Config.Bind(Section, "Schadenszahlen (Sekunden)", 1.5f, Help("Zeit für zusammengefasste Schadenszahlen."));
            Height = Config.Bind(Section, "Zusätzliche Höhe (Meter)", 0f, Help("Zusätzlicher Höhenversatz über dem Gegner."));
            BarColor = Config.Bind(Section, "Balken", new Color(.2f, .8f, .3f), Help("Normale Balkenfarbe."));
            // The tests expect 29 of 100 health in this colour and 30 of 100 still in BarColor.
            LowColor = Config.Bind(Section, "Wenig Leben", new Color(.9f, .2f, .2f), Help("Balkenfarbe unter 30 Prozent."));
            TextColor = Config.Bind(Section, "Text", Color.white, Help("Farbe für Namen und Lebenszahlen."));
            DamageColor = Config.Bind(Section, "Schaden", new Color(1f, .8f, .2f), Help("Farbe der Schadenszahlen."));
            // Built last, because both take the plug-in and its bound entries.
            runtime = new EnemyRuntime(this); hud = new EnemyHud(this);
        }
        /// <summary>
        /// Tick runs first, so the HUD works on this frame's state.
        /// </summary>
        private void Update() { runtime.Tick(); hud.Update(runtime); }
        private void OnGUI() => hud.Draw();
        /// <summary>
        /// The null check covers an Awake that threw before the runtime existed.
        /// </summary>
        private void OnDestroy() => runtime?.Dispose();
        /// <summary>
        /// Logs the error in both languages and stops the display: disabled, the plug-in gets no
        /// Update or OnGUI, and the patches are removed with the runtime.
        /// </summary>
        internal void Fail(Exception error) { Logger.LogError(Capture(() => Translate("Gegneranzeige angehalten: ") + error.Message)); enabled = false; runtime.Dispose(); }
    }
}
