/*
 * Checks two behaviours: small dolls going after valuables, and the enemy name in each language.
 * The valuable tests read the doll's private targetItem field, hide the level's own valuables and
 * disable the player, so only the created objects can draw the doll. The language tests switch the
 * Unity Localization locale or the plugin's language setting, then wait over a second for the name
 * to refresh.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace Matriochka.Tests;

public class ItemLangTests
{
    /// <summary>
    /// Reads the private field through World.Field; null means no valuable is chosen.
    /// </summary>
    private static PhysGrabObject Item(MatAI doll) => World.Field<PhysGrabObject>(doll, "targetItem");

    [Fact]
    public void SmallDollsBiteTheNearestValuableInRange()
    {
        World.Fresh();
        Plugin.CfgWindUp.Value = false;
        PlayerAvatar.instance.isDisabled = true;
        foreach (ValuableObject v in ValuableDirector.instance.valuableList) v.gameObject.SetActive(false);
        // no level points to wander to, so its valuables stay within reach
        LevelGenerator.Instance.LevelPathPoints.Clear();
        ValuableObject near = ValuableObject.Create("Near", new Vector3(3f, 0.2f, 0f), 1f);
        ValuableObject far = ValuableObject.Create("Far", new Vector3(-6f, 0.2f, 0f), 1f);
        MatAI doll = World.Sized(new Vector3(0f, 0f, 0f), 2);
        // The size 2 doll picks the valuable 3 m away over the one 6 m away as soon as it is
        // placed, before any frame runs.
        Assert.Same(near.physGrabObject, Item(doll));
        // The bite lowers the valuable's value from 1000 within 3 s, pushes it and plays the bonk.
        Assert.True(World.RunUntil(() => near.dollarValueCurrent < 1000f, 3f));
        Assert.True(near.physGrabObject.rb.velocity.magnitude > 0f);
        Assert.Contains(Sounds.Bonk, Sound.Played);

        // a valuable it cannot reach in 6 s is left for 15 s
        near.transform.position = new Vector3(0f, 3f, 0f);
        // Raised 3 m, it is out of reach: the doll stays on it for just under 6 s, then switches
        // to the far one within the next half second.
        Assert.False(World.RunUntil(() => Item(doll) == far.physGrabObject, 5.8f));
        Assert.True(World.RunUntil(() => Item(doll) == far.physGrabObject, 0.5f));
        far.gameObject.SetActive(false);
        // With the far one gone, nothing is chosen 13.5 s later because the near one is still in
        // its 15 s pause; the doll takes it again within 5 s more.
        Engine.Run(13.5f);
        Assert.Null(Item(doll));
        Assert.True(World.RunUntil(() => Item(doll) == near.physGrabObject, 5f));
    }

    [Fact]
    public void LargerDollsAndFarValuablesAreLeftAlone()
    {
        World.Fresh();
        Plugin.CfgWindUp.Value = false;
        PlayerAvatar.instance.isDisabled = true;
        foreach (ValuableObject v in ValuableDirector.instance.valuableList) v.gameObject.SetActive(false);
        ValuableObject near = ValuableObject.Create("Near", new Vector3(1f, 0.2f, 0f), 1f);
        MatAI doll = World.Sized(new Vector3(0f, 0f, 0f), 1);
        // A size 1 doll ignores a valuable only 1 m away, whose value stays at 1000.
        Assert.Null(Item(doll));
        Assert.Equal(1000f, near.dollarValueCurrent);

        near.transform.position = new Vector3(0f, 16f, 0f);
        // A 60 damage hit makes this doll size 2 within 1.5 s, yet the valuable now 16 m up stays
        // unchosen because it is beyond range.
        doll.GetComponent<EnemyHealth>().Hurt(60, Vector3.back);
        Engine.Run(1.5f);
        Assert.Equal(2, doll.size);
        Assert.Null(Item(doll));
    }

    [Fact]
    public void DollNamesFollowTheLanguage()
    {
        World.Fresh();
        MatAI doll = World.Doll(new Vector3(10f, 0f, 10f));
        EnemyParent parent = doll.GetComponentInParent<EnemyParent>();
        // Selects a new Locale with the given code and waits 1.3 s so the name update has run.
        void Locale(string code)
        {
            Locale l = ScriptableObject.CreateInstance<Locale>();
            l.Identifier = new LocaleIdentifier(code);
            LocalizationSettings.SelectedLocale = l;
            Engine.Run(1.3f);
        }
        Locale("fr-CA");
        Assert.Equal("Matriochka", parent.enemyName);
        // A fixed language in the config wins over the locale; Auto returns to the locale, and an
        // unknown locale falls back to English.
        Lang.Cfg.Value = "de";
        Engine.Run(1.3f);
        Assert.Equal("Matrjoschka", parent.enemyName);
        Lang.Cfg.Value = "Auto";
        Locale("xx-YY");
        Assert.Equal("Matryoshka", parent.enemyName);
    }

    /// <summary>
    /// Regional Chinese codes map to Traditional or Simplified script, and Mexican Spanish to
    /// es-419. Brazilian Portuguese keeps its region, while Spain's Spanish and Portugal's
    /// Portuguese drop theirs. Underscores are accepted, and unknown or null locales give English.
    /// </summary>
    [Theory]
    [InlineData("zh-TW", "zh-Hant"), InlineData("zh_HK", "zh-Hant"), InlineData("zh-Hant-MO", "zh-Hant"), InlineData("zh-CN", "zh-Hans"), InlineData("zh", "zh-Hans")]
    [InlineData("es", "es"), InlineData("es-ES", "es"), InlineData("es-MX", "es-419")]
    [InlineData("pt-BR", "pt-BR"), InlineData("pt-PT", "pt"), InlineData("fr-CA", "fr"), InlineData("xx", "en"), InlineData(null, "en")]
    public void LocalesMapToTheShippedCodes(string locale, string code) => Assert.Equal(code, Lang.Normalize(locale));
}
