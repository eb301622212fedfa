using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using Module = TaleWorlds.MountAndBlade.Module;
using Xunit;


namespace PregnancyControl.Tests;

/// <summary>
/// The mod is loaded once from its SubModule.xml, as the game loads it, and each test plays a
/// campaign on the stand-in game, one after another. The shipped settings are put back after each.
/// </summary>
public class ModTests : IDisposable
{
    /// <summary>
    /// Reflection picks up every public instance property of Config, so a newly added setting is
    /// saved and restored without changes here.
    /// </summary>
    private static readonly PropertyInfo[] m_settings = typeof(Config).GetProperties(BindingFlags.Instance | BindingFlags.Public);
    private readonly Dictionary<string, object> m_shippedSettings;

    static ModTests()
    {
        Module.LoadSubModules(AppContext.BaseDirectory);
    }

    public ModTests()
    {
        // Taken before the overrides below, so it holds the values read from Config.xml;
        // SettingsComeFromTheShippedFile compares against it.
        m_shippedSettings = m_settings.ToDictionary(setting => setting.Name, setting => setting.GetValue(Config.Instance));
        Config.Instance.EnableDefaultPregnancySystem = false;
        Config.Instance.PrenancyProbability = 1;
        Config.Instance.MinSexDelayTime = Config.Instance.MinPrenancyDelayTime = 1;
        // Each range runs from 1 up to, but not including, 2, so the only possible delay is one
        // day, which makes cooldowns and schedules fall on known days.
        Config.Instance.MaxSexDelayTime = Config.Instance.MaxPrenancyDelayTime = 2;
    }

    public void Dispose()
    {
        foreach (PropertyInfo setting in m_settings)
        {
            setting.SetValue(Config.Instance, m_shippedSettings[setting.Name]);
        }
    }

    [Fact]
    public void GameVisitsLeaveOutThePlayersMarriageUnlessTheDefaultSystemIsOn()
    {
        Hero player = new Hero("Player", false), wife = new Hero("Wife", true, player);
        Hero lord = new Hero("Lord", false), lady = new Hero("Lady", true, lord);
        // With the default system off, the game's daily visit still makes the lady pregnant while
        // the player's wife is skipped.
        Campaign.Start(player, wife, lord, lady).AdvanceDay();
        Assert.True(lady.IsPregnant);
        Assert.False(wife.IsPregnant);

        Config.Instance.EnableDefaultPregnancySystem = true;
        // No one talked, so the wife's pregnancy can only come from the game's own visit once the
        // setting is on.
        _startMarriage(out player, out wife).AdvanceDay();
        Assert.True(wife.IsPregnant);
    }

    [Fact]
    public void TheOptionIsOfferedOnlyToThePlayersSpouseWhoIsNoPrisoner()
    {
        Hero player = new Hero("Player", false), wife = new Hero("Wife", true, player);
        Hero lord = new Hero("Lord", false), lady = new Hero("Lady", true, lord);
        Campaign campaign = Campaign.Start(player, wife, lord, lady);
        Assert.Equal("I want to have sex with you.", campaign.Talk(wife).First());
        // The lady is married, but not to the player, so no line is offered at all.
        Assert.Empty(campaign.Talk(lady));
        wife.IsPrisoner = true;
        Assert.Empty(campaign.Talk(wife));
    }

    [Fact]
    public void TheSpouseRefusesDuringPregnanciesAndCooldown()
    {
        // Probability 0 keeps any scheduled pregnancy from changing the wife's answers during the
        // cooldown checks below.
        Config.Instance.PrenancyProbability = 0;
        Campaign campaign = _startMarriage(out Hero player, out Hero wife);
        player.IsPregnant = true;
        Assert.Equal("You are pregant. Not this time.", campaign.Talk(wife).Last());
        player.IsPregnant = false;
        wife.IsPregnant = true;
        Assert.Equal("I'm pregant. Not this time.", campaign.Talk(wife).Last());
        wife.IsPregnant = false;

        Assert.Equal("OK.", campaign.Talk(wife).Last());
        campaign.AdvanceDay();
        // An "OK." on day 0 with a one-day cooldown still gives a refusal after the first tick,
        // and the option is accepted again after the second.
        Assert.Equal("Not this time. Wait a few days please.", campaign.Talk(wife).Last());
        campaign.AdvanceDay();
        Assert.Equal("OK.", campaign.Talk(wife).Last());
    }

    [Fact]
    public void AScheduledPregnancyStartsOnItsDayForTheFemalePartner()
    {
        _assertPregnantOnlyOnTheSecondDay(_startMarriage(out Hero player, out Hero wife), wife, wife);

        player = new Hero("Player", true);
        Hero husband = new Hero("Husband", false, player);
        // With a female player and a male spouse, the pregnancy is expected for the player, not
        // for the hero who was talked to.
        _assertPregnantOnlyOnTheSecondDay(Campaign.Start(player, husband), husband, player);
    }

    [Fact]
    public void NoPregnancyStartsAtProbabilityZeroOrForAHeroInTheGamesList()
    {
        Campaign campaign = _startMarriage(out Hero player, out Hero wife);
        MakePregnantAction.Apply(wife);
        // The wife is left in the game's pregnancy list but not flagged pregnant, so the mod must
        // still skip her when her scheduled day comes.
        wife.IsPregnant = false;
        campaign.Talk(wife);
        campaign.AdvanceDay();
        campaign.AdvanceDay();
        Assert.False(wife.IsPregnant);

        Config.Instance.PrenancyProbability = 0;
        campaign = _startMarriage(out player, out wife);
        campaign.Talk(wife);
        campaign.AdvanceDay();
        campaign.AdvanceDay();
        Assert.False(wife.IsPregnant);
    }

    [Fact]
    public void ACooldownAndAScheduleHoldAfterLoadingASave()
    {
        Campaign campaign = _startMarriage(out Hero player, out Hero wife);
        Assert.Equal("OK.", campaign.Talk(wife).Last());

        campaign = Campaign.Load(campaign.Save());
        // Set after loading, so a pregnancy on day 2 can only come from the schedule that was
        // saved, not from a new one; the refusal shows that the cooldown was saved too.
        Config.Instance.PrenancyProbability = 0;
        Assert.Equal("Not this time. Wait a few days please.", campaign.Talk(wife).Last());
        campaign.AdvanceDay();
        campaign.AdvanceDay();
        Assert.True(wife.IsPregnant);
    }

    [Fact]
    public void SettingsComeFromTheShippedFile()
    {
        // These must match Config.xml as shipped beside the mod's DLL.
        Assert.Equal(new Dictionary<string, object>
        {
            ["EnableDefaultPregnancySystem"] = false, ["MinSexDelayTime"] = 3, ["MaxSexDelayTime"] = 7,
            ["PrenancyProbability"] = 0.5f, ["MinPrenancyDelayTime"] = 1, ["MaxPrenancyDelayTime"] = 4,
        }, m_shippedSettings);
    }

    /// <summary>
    /// A campaign whose only heroes are a male player and his wife.
    /// </summary>
    private static Campaign _startMarriage(out Hero player, out Hero wife)
    {
        player = new Hero("Player", false);
        wife = new Hero("Wife", true, player);
        return Campaign.Start(player, wife);
    }

    private static void _assertPregnantOnlyOnTheSecondDay(Campaign campaign, Hero spouse, Hero mother)
    {
        Assert.Equal("OK.", campaign.Talk(spouse).Last());
        campaign.AdvanceDay();
        // With the one-day delay pinned in the constructor, the mother is not yet pregnant after
        // the first tick and must be after the second.
        Assert.False(mother.IsPregnant);
        campaign.AdvanceDay();
        Assert.True(mother.IsPregnant);
    }
}
