/*
 * Checks the plug-in's rules piece by piece: the bounds of a decoded row and how the inbox accepts
 * batches. It also covers the host's chunked sends per token, which enemies the HUD shows and with
 * what colour and damage window, name cleaning and the localizer's language handling. Most tests
 * drive the types directly; the host and HUD tests go through World's Session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Welvavia.REPO.Core;
using Welvavia.REPO.EnemyInfo;
using Welvavia.REPO.Localization;
using Xunit;

public class Rules : World
{
    [Fact]
    public void DecodeChecksEachBound()
    {
        object[] good = { 1001, 1, 70, 100, false, 30L, "Grunt" };
        (int, object)[] accepted = { (2, 0), (2, 1_000_000_000), (3, 1), (3, 1_000_000_000), (5, 0L), (5, 1_000_000_000_000L), (6, new string('a', 100)) };
        (int, object)[] refused = { (0, 0), (1, 0), (2, -1), (2, 1_000_000_001), (3, 0), (3, 1_000_000_001), (4, 0), (5, 30), (5, -1L), (5, 1_000_000_000_001L), (6, new string('a', 101)), (6, "Gr<unt"), (6, "Gr\u0007unt") };
        foreach ((int index, object value) in accepted.Concat(refused))
        {
            object[] row = (object[])good.Clone(); row[index] = value;
            // Parsed as (Decode(row) == null) == refused, so a refused case must give null and an
            // accepted one a state.
            Assert.True(EnemyState.Decode(row) == null == refused.Contains((index, value)), $"field {index} = {value}");
        }
        // Six fields are too few.
        Assert.Null(EnemyState.Decode(good[..6]));
    }

    [Fact]
    public void InboxDropsBadBatchesSkipsStaleRowsAndShowsGrowth()
    {
        EnemyInbox inbox = new(); List<long> shown = new();
        object Row(int view, int life, long damage) => new EnemyState { View = view, Life = life, Max = 1, Damage = damage }.Encode();
        bool Apply(int sequence, params object[] rows) => inbox.Apply(sequence, rows, (_, damage) => shown.Add(damage));
        Assert.True(Apply(5, Row(1, 1, 300)));
        Assert.False(Apply(5, Row(1, 1, 350)));
        // 33 rows exceed the limit; the host sends chunks of 32.
        Assert.False(Apply(6, Enumerable.Range(1, 33).Select(view => Row(view, 1, 0)).ToArray()));
        // One bad row refuses the whole batch, so the 350 is never taken.
        Assert.False(Apply(6, Row(1, 1, 350), new object[] { 1 }));
        // Two rows for one view refuse the batch too.
        Assert.False(Apply(6, Row(2, 1, 0), Row(2, 1, 0)));
        Assert.True(Apply(6, Row(1, 1, 450)));
        Assert.True(Apply(7, Row(1, 1, 400)));
        Assert.True(Apply(8, Row(1, 2, 10)));
        Assert.True(Apply(9, Row(1, 1, 900)));
        // Five batches were accepted but only three report; 150 is the growth from 300 to 450.
        Assert.Equal(new long[] { 0, 150, 0 }, shown);
        // Clear forgets the last sequence, so 1 is accepted again.
        inbox.Clear();
        Assert.True(Apply(1, Row(1, 1, 0)));
    }

    [Fact]
    public void HostRefreshesChangedTokensInChunksAndSkipsOtherScopes()
    {
        Game.Join(true, false);
        Player other = new(3); other.CustomProperties[Session.Capability] = "Anderswo:0|" + Guid.NewGuid().ToString("N");
        PhotonNetwork.CurrentRoom.Players[3] = other;
        for (int i = 0; i < 70; i++) Game.Spawn("G" + i, 100, new Vector3(0, 0, 5 + i * .1f));
        Game.Wait(.3f);
        Assert.Equal(new[] { 32, 32, 6 }, PhotonNetwork.Sent.Select(sent => Rows(sent).Length));
        PhotonNetwork.Sent.Clear();
        // The host resends every row in the same chunks, and the last assert expects player 2 as
        // the only target; player 3's token names another scope.
        Session.Announce(2);
        Game.Wait(.3f);
        Assert.Equal(new[] { 32, 32, 6 }, PhotonNetwork.Sent.Select(sent => Rows(sent).Length));
        Assert.All(PhotonNetwork.Sent, sent => Assert.Equal(new[] { 2 }, sent.Targets));
    }

    [Fact]
    public void HudShowsNearestInRangeByModeColourAndDamageWindow()
    {
        // Forty enemies stand from 5 to 24.5 m and one at 31 m, past the 30 m default range; names
        // are expected for the nearest 32 only.
        for (int i = 0; i < 40; i++) Game.Spawn("N" + i, 100, new Vector3(0, 0, 5 + i * .5f));
        Game.Spawn("Fern", 100, new Vector3(0, 0, 31));
        Game.Wait(.3f);
        string[] names = Labels(Game.Draw()).Where(text => !text.Contains('/')).ToArray();
        Assert.Equal(Enumerable.Range(0, 32).Select(i => "N" + i), names);

        Game.Enemies[1001].Hurt(71, Vector3.up); Game.Enemies[1002].Hurt(70, Vector3.up);
        Game.Wait(.3f);
        Drawn[] fills = Fills(Game.Draw());
        // 71 damage leaves 29, below 30 percent; 70 damage leaves 30, which keeps BarColor.
        Assert.Equal(Game.Plugin.LowColor.Value, fills[0].Color);
        Assert.Equal(Game.Plugin.BarColor.Value, fills[1].Color);
        Game.Plugin.Mode.Value = HealthDisplay.NurBalken;
        Assert.DoesNotContain("29 / 100", Labels(Game.Draw()));
        Game.Plugin.Mode.Value = HealthDisplay.NurZahlen;
        List<Drawn> numbers = Game.Draw();
        Assert.Contains("29 / 100", Labels(numbers));
        Assert.Empty(Fills(numbers));

        // This hit comes 1.3 s after the first, inside the 1.5 s default, so both add up to 76.
        // After a further 2 s, the next hit shows alone as 7.
        Game.Wait(1); Game.Enemies[1001].Hurt(5, Vector3.up); Game.Wait(.3f);
        Assert.Contains("−76", Labels(Game.Draw()));
        Game.Wait(2); Game.Enemies[1001].Hurt(7, Vector3.up); Game.Wait(.3f);
        Assert.Contains("−7", Labels(Game.Draw()));
    }

    [Fact]
    public void CleanNamesAreAlwaysDecodable()
    {
        foreach (string name in new[] { " <Boss>\u0007 ", new string('x', 150) + "<", "\u200Bé\t" })
            Assert.NotNull(EnemyState.Decode(new EnemyState { View = 1, Life = 1, Max = 1, Name = CombatText.Clean(name, "Unbekannt") }.Encode()));
        Assert.Equal("Boss", CombatText.Clean(" <Boss>\u0007 ", "Unbekannt"));
        // With only stripped characters and spaces left, or with null, the fallback comes back.
        Assert.Equal("Unbekannt", CombatText.Clean(" <\n> ", "Unbekannt"));
        Assert.Equal("Unbekannt", CombatText.Clean(null, "Unbekannt"));
    }

    [Fact]
    public void LocalizerFallsBackRestoresAndFollowsLanguage()
    {
        CoreApi.Language = "en";
        Assert.Equal("Unübersetzt", Localizer.Translate("Unübersetzt"));
        // Capture lets the exception through, and Language is en again after it.
        Assert.Throws<InvalidOperationException>(() => Localizer.Capture(() => Localizer.Language == "de" ? "Gegner" : throw new InvalidOperationException()));
        Assert.Equal("en", Localizer.Language);
        CoreApi.Language = "de";
        AddonDefinition addon = Localizer.Describe(new AddonDefinition(), "Gegner-Info", "Gegnernamen anzeigen.");
        CoreApi.Language = "en";
        // The providers translate when called, so text described under de comes out in English.
        Assert.Equal(("Enemy Info", "Show enemy names."), (addon.NameProvider(), addon.DescriptionProvider()));
    }
}
