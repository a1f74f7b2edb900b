/*
 * Drives the plug-in end to end through the example's Session. A test spawns enemies, joins a room
 * in some role, and feeds in damage, received batches or a settings file. It then moves time on
 * and checks what the GUI recorded or what was sent. World deletes the settings folder and sets
 * German before each test, and disposes the session after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Welvavia.REPO.Core;
using Welvavia.REPO.Localization;
using Xunit;

// Engine, network and Harmony are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts the plug-in as the loader does (the example's Session) and leaves the world as it found it.</summary>
public abstract class World : IDisposable
{
    private Session game;
    /// <summary>
    /// Built on first use, so a test that never reads Game loads no plug-in.
    /// </summary>
    protected Session Game => game ??= new Session();
    /// <summary>
    /// The stub settings file stays on disk, so deleting it gives every test the default settings.
    /// </summary>
    protected World() { if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true); CoreApi.Language = "de"; }
    public void Dispose() => game?.Dispose();
    /// <summary>The texts drawn, without their shadows.</summary>
    protected static string[] Labels(IEnumerable<Drawn> draws) => draws.Where(d => d.Kind == "label").Where((_, index) => index % 2 == 1).Select(d => d.Text).ToArray();
    /// <summary>The filled part of each bar: boxes but the dark background.</summary>
    protected static Drawn[] Fills(IEnumerable<Drawn> draws) => draws.Where(d => d.Kind == "box" && d.Color.r != .03f).ToArray();
    protected static object[] Rows(SentEvent sent) => (object[])((object[])sent.Content)[5];
    /// <summary>
    /// The fields are view, life, health, maximum 100, a dead flag that is true only at 0 health,
    /// damage and name.
    /// </summary>
    protected static object Row(int view, int life, int hp, long damage, string name = "Grunt") => new object[] { view, life, hp, 100, hp == 0, damage, name };
}

public class Jobs : World
{
    [Fact]
    public void HostShowsNameBarHealthAndDamage()
    {
        Game.Spawn("Grunt", 100, new Vector3(0, 0, 10)).Hurt(30, Vector3.up);
        Game.Wait(.3f);
        List<Drawn> draws = Game.Draw();
        Assert.Equal(new[] { "Grunt", "70 / 100", "−30" }, Labels(draws));
        // With 70 of 100 health left, the fill is 70 percent of 148.
        Assert.Equal(148 * .7f, Assert.Single(Fills(draws)).Rect.width, 3);
    }

    [Fact]
    public void HostSendsAllRowsThenChangesAndHeartbeatsOnlyToTokens()
    {
        Game.Join(true, false);
        PhotonNetwork.CurrentRoom.Players[3] = new Player(3);
        EnemyHealth grunt = Game.Spawn("Grunt", 100, new Vector3(0, 0, 10)); Game.Spawn("Brute", 300, new Vector3(2, 0, 15));
        Game.Wait(.3f);
        Assert.Equal(2, Rows(Assert.Single(PhotonNetwork.Sent)).Length);
        PhotonNetwork.Sent.Clear(); grunt.Hurt(30, Vector3.up); grunt.gameObject.SetActive(false); Game.Wait(.3f);
        // Only the hurt enemy goes out, with life 2 after deactivation, 70 health and 30 damage.
        Assert.Equal(Row(1001, 2, 70, 30), Assert.Single(Rows(Assert.Single(PhotonNetwork.Sent))));
        PhotonNetwork.Sent.Clear(); Game.Wait(10);
        // Ten quiet seconds bring an empty batch to player 2 only; player 3 set no capability
        // property.
        Assert.Empty(Rows(Assert.Single(PhotonNetwork.Sent)));
        Assert.Equal(new[] { 2 }, Assert.Single(PhotonNetwork.Sent).Targets);
    }

    [Fact]
    public void GuestOfHostShowsConfirmedHealthAndGrowthAndIgnoresBadBatches()
    {
        Game.Spawn("Grunt", 100, new Vector3(0, 0, 10));
        Game.Join(false, true);
        Game.Receive(1, Row(1001, 1, 80, 20)); Game.Wait(.3f);
        Assert.Equal(new[] { "Grunt", "80 / 100" }, Labels(Game.Draw()));
        Game.Receive(2, Row(1001, 1, 50, 50)); Game.Wait(.3f);
        // Sequence 2 again is dropped, sequence 3 is refused for the < in the name, and sequence 4
        // lowers damage to 40 and is skipped. Health therefore stays 50, and 50 minus 20 shows as
        // −30.
        Game.Receive(2, Row(1001, 1, 10, 90));
        Game.Receive(3, Row(1001, 1, 10, 90, "Gr<unt"));
        Game.Receive(4, Row(1001, 1, 10, 40));
        Game.Wait(.3f);
        Assert.Equal(new[] { "Grunt", "50 / 100", "−30" }, Labels(Game.Draw()));
    }

    [Fact]
    public void GuestWithoutHostShowsUnknownHealthAndRawDamageFromMasterOnly()
    {
        Game.Spawn("Grunt", 100, new Vector3(0, 0, 10));
        Game.Join(false, false);
        Game.Hurt(1001, 30);
        // Only the 30 from Game.Hurt is expected, marked with ~; the 50 reported with the local
        // player as sender is not counted.
        Game.Enemies[1001].HurtRPC(50, Vector3.up, new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
        Game.Wait(.3f);
        Assert.Equal(new[] { "Grunt", "? / ?", "~−30" }, Labels(Game.Draw()));
    }

    [Fact]
    public void SettingsFileChangesTheDisplayAndDescribesEachEntry()
    {
        Directory.CreateDirectory("BepInEx/config");
        // Names off, numbers only, red text and an unreadable size, which falls back to 1 and is
        // written back as 1.
        File.WriteAllText("BepInEx/config/welvavia.repo.enemyinfo.cfg", "[Gegner-Info]\nGegnernamen anzeigen = false\nDarstellung = NurZahlen\nText = FF0000FF\nGröße = viel\n");
        Game.Spawn("Grunt", 100, new Vector3(0, 0, 10)).Hurt(30, Vector3.up);
        Game.Wait(.3f);
        List<Drawn> draws = Game.Draw();
        Assert.Equal(new[] { "70 / 100", "−30" }, Labels(draws));
        // draws[1] is the health text, because each text follows its shadow.
        Assert.Equal(new Color(1, 0, 0), draws[1].Color);
        Assert.Empty(Fills(draws));
        string file = File.ReadAllText("BepInEx/config/welvavia.repo.enemyinfo.cfg");
        Assert.Equal(14, file.Split('\n').Count(line => !line.StartsWith('#') && line.Contains(" = ")));
        Assert.Equal(14, file.Split('\n').Count(line => line.StartsWith("## EN: ")));
        Assert.Contains("## DE: Gegnernamen anzeigen.\n## EN: Show enemy names.\nGegnernamen anzeigen = false\n", file);
        Assert.Contains("Größe = 1\n", file);
    }

    [Fact]
    public void PatchErrorIsLoggedAndStopsTheDisplayButNotTheGame()
    {
        // Game is read before the redirect, so the plug-in and its patches exist when Hurt runs.
        Session game = Game; TextWriter console = Console.Out; StringWriter log = new();
        Console.SetOut(log);
        // An EnemyHealth without a game object throws a null reference inside the patch, which
        // Fail logs.
        try { new EnemyHealth().Hurt(30, Vector3.up); }
        finally { Console.SetOut(console); }
        Assert.Contains("Gegneranzeige angehalten: Object reference", log.ToString());
        game.Spawn("Grunt", 100, new Vector3(0, 0, 10)).Hurt(30, Vector3.up);
        game.Wait(1);
        // Fail disabled the plug-in, so even a fresh hit draws nothing.
        Assert.Empty(game.Draw());
    }

    [Fact]
    public void DestroyingThePluginRemovesPatchesAndWithdrawsToken()
    {
        Game.Join(false, true);
        Assert.NotNull(PhotonNetwork.LocalPlayer.CustomProperties[Session.Capability]);
        // Destroying the loader must withdraw the capability property and remove every patch under
        // the plug-in GUID.
        UnityEngine.Object.Destroy(Game.Loader);
        Assert.Null(PhotonNetwork.LocalPlayer.CustomProperties[Session.Capability]);
        Assert.False(Harmony.HasAnyPatches("welvavia.repo.enemyinfo"));
    }

    [Fact]
    public void TextsFollowTheLanguage()
    {
        LocalText captured = Localizer.Capture(() => Localizer.Translate("Gegner"));
        Assert.Equal("Gegner", Localizer.Translate("Gegner"));
        Assert.Equal("DE: Gegnernamen anzeigen.\nEN: Show enemy names.", Localizer.Help("Gegnernamen anzeigen."));
        CoreApi.Language = "en";
        Assert.Equal("Enemy", Localizer.Translate("Gegner"));
        // The captured text translates again when converted, so it follows the switch to English.
        Assert.Equal("Enemy", (string)captured);
    }
}
