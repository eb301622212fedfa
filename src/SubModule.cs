using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;


namespace PregnancyControl;

/// <summary>
/// The class the game loads through SubModule.xml: it applies the mod's Harmony patches and adds
/// SexBehavior to every campaign.
/// </summary>
public class SubModule : MBSubModuleBase
{
    protected override void OnSubModuleLoad()
    {
        base.OnSubModuleLoad();
        new Harmony("PregnancyControl").PatchAll();
    }

    protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
    {
        base.OnGameStart(game, gameStarterObject);
        if (game.GameType is Campaign)
        {
            ((CampaignGameStarter)gameStarterObject).AddBehavior(new SexBehavior());
        }
    }
}
