/*
 * A preset's contents taken from the Hub's settings, written as a shared preset file, read back
 * and applied to another Hub: every setting it covers arrives, nothing is shared between the two,
 * and applying replaces rather than merges.
 */
using System.Text.Json;
using Lanlevan.Core.Effects;
using Lanlevan.Core.Localization;
using Lanlevan.Hub.Configuration;
using Lanlevan.Hub.Presets;

namespace Lanlevan.Tests;

public class PresetsTests
{
    [Fact]
    public void A_preset_file_carries_every_covered_setting_to_another_Hub()
    {
        // Every setting the preset covers is given a non-default value.
        var source = new HubConfig
        {
            CustomEffects = [new CustomEffect { Id = "custom_a1", Action = CustomAction.HoldKey, Key = 65, ExtraKeys = [66], Seconds = 10 }],
            DisabledEffectIds = ["gravity"], EffectDurations = { ["gravity"] = 30 }, EffectCosts = { ["gravity"] = 500 },
            EffectCooldowns = { ["gravity"] = 60 }, EffectDonationPrices = { ["gravity"] = 2.5m }, EffectDonationCooldowns = { ["gravity"] = 90 },
            DonationStreamerOnly = ["custom_a1"], ExcludedFromVoting = ["a"], ExcludedFromRewards = ["b"], ExcludedFromDonations = ["c"],
            RefundedRewards = ["d"],
        };
        // Snapshot of the source before it is changed below.
        var expected = JsonSerializer.Serialize(source);
        var text = JsonSerializer.Serialize(new PresetFile { Name = "Mine", Contents = PresetContents.From(source) }, PresetJson.Options);
        // Changing the source after it has been written checks that the target gets the values as
        // written, not references still shared with the source.
        source.CustomEffects[0].ExtraKeys.Add(67);
        source.EffectCosts["gravity"] = 1;

        var target = new HubConfig();
        // The round trip goes through PresetJson.Options, the same options used for writing.
        JsonSerializer.Deserialize<PresetFile>(text, PresetJson.Options)!.Contents.ApplyTo(target);

        // The preset file uses its own property names, so EffectDonationPrices is written as
        // "donationPrices".
        Assert.Contains("\"donationPrices\"", text);
        // The target started as a fresh HubConfig. Equal serializations show every covered setting
        // arrived and nothing else differs.
        Assert.Equal(expected, JsonSerializer.Serialize(target));
    }

    [Fact]
    public void Applying_replaces_each_setting_drops_non_custom_effects_and_a_null_clears()
    {
        var config = new HubConfig { EffectCosts = { ["gravity"] = 500 }, EffectDurations = { ["gravity"] = 30 }, DisabledEffectIds = ["old"] };
        // The effects list holds "gravity" (no "custom_" prefix), a null and "custom_b2". costs is
        // an explicit null and durations is absent.
        var file = JsonSerializer.Deserialize<PresetFile>("""
            {"format":1,"name":"Shared","contents":{"effects":[{"id":"gravity"},null,{"id":"custom_b2","seconds":5}],
             "costs":null,"disabled":["new"]}}
            """, PresetJson.Options)!;

        file.Contents.ApplyTo(config);

        // Only the custom entry is applied, and the non-custom one and the null are dropped.
        Assert.Equal(["custom_b2"], config.CustomEffects.Select(e => e.Id));
        Assert.Empty(config.EffectCosts);
        // Durations were absent from the file yet still end up empty: applying replaces each
        // setting rather than merging into the old one.
        Assert.Empty(config.EffectDurations);
        Assert.Equal(["new"], config.DisabledEffectIds);
    }

    /// <summary>
    /// For trims the chosen language's text and falls back to the other language when that text is
    /// blank. In the first case the blank Russian text gives way to " Fast " trimmed to "Fast".
    /// </summary>
    [Theory]
    [InlineData(Language.Russian, "  ", " Fast ", "Fast")]
    [InlineData(Language.Russian, "Быстро", "Fast", "Быстро")]
    [InlineData(Language.English, "Быстро", "", "Быстро")]
    public void A_preset_text_falls_back_to_the_other_language(Language language, string ru, string en, string shown) =>
        Assert.Equal(shown, new PresetText { Ru = ru, En = en }.For(language));
}
