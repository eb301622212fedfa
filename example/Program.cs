// Plays the game's part: loads the mod from the SubModule.xml in this program's output, starts a
// campaign, talks, advances days, saves and loads, and prints what happens.
using TaleWorlds.CampaignSystem;
using TaleWorlds.MountAndBlade;

Module.LoadSubModules(AppContext.BaseDirectory);

Hero player = new Hero("Player", false);
Hero wife = new Hero("Wife", true, player);
Hero lord = new Hero("Lord", false);
Hero lady = new Hero("Lady", true, lord);
Hero stranger = new Hero("Stranger", true);
Campaign campaign = Campaign.Start(player, wife, lord, lady, stranger);

void Talk(Hero hero)
{
    List<string> said = campaign.Talk(hero);
    Console.WriteLine($"Talk to {hero.Name}: " + (said.Count > 0 ? string.Join(" / ", said) : "(no option offered)"));
}

Talk(stranger);
for (int day = 1; day <= 24; day++)
{
    if (3 == day)
    {
        campaign = Campaign.Load(campaign.Save());
        Console.WriteLine("Saved and loaded.");
    }
    Talk(wife);
    campaign.AdvanceDay();
    Console.WriteLine($"Day {day} over; pregnant: " + string.Join(", ", new[] { wife, lady }.Where(hero => hero.IsPregnant).Select(hero => hero.Name)));
}
