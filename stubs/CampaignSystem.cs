// A plain stand-in for the game's campaign: heroes, the campaign's clock and events, behaviours,
// conversations, saving and loading, and the game's own pregnancy system. It is not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;

namespace TaleWorlds.CampaignSystem
{
    public class Hero
    {
        public static Hero MainHero { get; internal set; }
        public static Hero OneToOneConversationHero { get; internal set; }

        /// <summary>A hero, married to the spouse where one is given.</summary>
        public Hero(string name, bool isFemale, Hero spouse = null)
        {
            Name = new TextObject(name);
            IsFemale = isFemale;
            if (null != spouse)
            {
                Spouse = spouse;
                spouse.Spouse = this;
            }
        }

        public TextObject Name { get; }
        public bool IsFemale { get; }
        public bool IsPrisoner { get; set; }
        public bool IsPregnant { get; set; }
        /// <summary>
        /// IsDead has no setter in this stub, so every hero here stays alive; in the game a hero
        /// can die and IsDead then turns true.
        /// </summary>
        public bool IsDead { get; }
        public Hero Spouse { get; private set; }
        public bool IsHumanPlayerCharacter => this == MainHero;
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();
        public abstract void SyncData(IDataStore dataStore);
    }

    public class CampaignBehaviorManager
    {
        internal readonly List<CampaignBehaviorBase> Behaviors = new List<CampaignBehaviorBase>();
        public T GetBehavior<T>() where T : CampaignBehaviorBase => Behaviors.OfType<T>().FirstOrDefault();
    }

    public class MbEvent<T>
    {
        private readonly List<Action<T>> m_listeners = new List<Action<T>>();
        /// <summary>
        /// The owner is ignored here; in the game it identifies the listener so that
        /// CampaignEvents.ClearListeners can remove it later.
        /// </summary>
        public void AddNonSerializedListener(object owner, Action<T> action) => m_listeners.Add(action);
        internal void Invoke(T arg) => m_listeners.ForEach(listener => listener(arg));
    }

    public class MbEvent : MbEvent<object>
    {
        public void AddNonSerializedListener(object owner, Action action) => AddNonSerializedListener(owner, _ => action());
    }

    /// <summary>The events of the current campaign; a new campaign starts with no listeners.</summary>
    public class CampaignEvents
    {
        private readonly MbEvent<CampaignGameStarter> m_onSessionLaunchedEvent = new MbEvent<CampaignGameStarter>();
        private readonly MbEvent m_dailyTickEvent = new MbEvent();
        public static MbEvent<CampaignGameStarter> OnSessionLaunchedEvent => Campaign.Current.Events.m_onSessionLaunchedEvent;
        public static MbEvent DailyTickEvent => Campaign.Current.Events.m_dailyTickEvent;
    }

    public interface IDataStore
    {
        bool SyncData<T>(string key, ref T data);
    }

    /// <summary>A saved game: its heroes, its day, and what each behaviour synced into it.</summary>
    public class SaveGame : IDataStore
    {
        private readonly Dictionary<string, object> m_data = new Dictionary<string, object>();
        internal bool IsSaving = true;
        internal List<Hero> Heroes;
        internal float Days;

        public bool SyncData<T>(string key, ref T data)
        {
            if (IsSaving)
            {
                m_data[key] = data;
            }
            else if (m_data.TryGetValue(key, out object value))
            {
                data = (T)value;
            }
            return true;
        }
    }

    public class CampaignGameStarter : IGameStarter
    {
        public void AddBehavior(CampaignBehaviorBase campaignBehavior) => Campaign.Current.CampaignBehaviorManager.Behaviors.Add(campaignBehavior);

        /// <summary>
        /// Player lines are stored exactly like NPC lines here; in the game, player lines sharing
        /// an input token are shown as choices for the player to pick from.
        /// </summary>
        public void AddPlayerLine(string id, string inputToken, string outputToken, string text, Func<bool> conditionDelegate, Action consequenceDelegate) =>
            AddDialogLine(id, inputToken, outputToken, text, conditionDelegate, consequenceDelegate);

        public void AddDialogLine(string id, string inputToken, string outputToken, string text, Func<bool> conditionDelegate, Action consequenceDelegate) =>
            Campaign.Current.Lines.Add(new ConversationLine { InputToken = inputToken, OutputToken = outputToken, Text = text, Condition = conditionDelegate, Consequence = consequenceDelegate });
    }

    internal class ConversationLine
    {
        internal string InputToken, OutputToken, Text;
        internal Func<bool> Condition;
        internal Action Consequence;
    }

    public struct CampaignTime
    {
        private readonly float m_days;
        private CampaignTime(float days) { m_days = days; }
        public static CampaignTime DaysFromNow(float days) => new CampaignTime(Campaign.Current.Days + days);
        public float ElapsedDaysUntilNow => Campaign.Current.Days - m_days;
        public static bool operator >=(CampaignTime left, CampaignTime right) => left.m_days >= right.m_days;
        public static bool operator <=(CampaignTime left, CampaignTime right) => left.m_days <= right.m_days;
        public override string ToString() => "day " + m_days;
    }

    public class Campaign : GameType
    {
        public static Campaign Current { get; private set; }
        public CampaignBehaviorManager CampaignBehaviorManager { get; } = new CampaignBehaviorManager();
        internal readonly CampaignEvents Events = new CampaignEvents();
        internal readonly List<ConversationLine> Lines = new List<ConversationLine>();
        internal List<Hero> Heroes;
        internal float Days;

        /// <summary>Starts a new campaign; the first hero is the player.</summary>
        public static Campaign Start(params Hero[] heroes) => _start(new SaveGame { Heroes = heroes.ToList() });

        /// <summary>Starts a campaign from a save, whose behaviours sync their data back from it.</summary>
        public static Campaign Load(SaveGame saveGame)
        {
            saveGame.IsSaving = false;
            return _start(saveGame);
        }

        private static Campaign _start(SaveGame saveGame)
        {
            Current = new Campaign { Heroes = saveGame.Heroes, Days = saveGame.Days };
            Hero.MainHero = saveGame.Heroes[0];
            CampaignGameStarter starter = new CampaignGameStarter();
            starter.AddBehavior(new PregnancyCampaignBehavior());
            Game game = new Game(Current);
            Module.SubModules.ForEach(subModule => subModule.OnGameStart(game, starter));
            foreach (CampaignBehaviorBase behavior in Current.CampaignBehaviorManager.Behaviors)
            {
                if (!saveGame.IsSaving)
                {
                    behavior.SyncData(saveGame);
                }
                behavior.RegisterEvents();
            }
            CampaignEvents.OnSessionLaunchedEvent.Invoke(starter);
            return Current;
        }

        public SaveGame Save()
        {
            SaveGame saveGame = new SaveGame { Heroes = Heroes, Days = Days };
            CampaignBehaviorManager.Behaviors.ForEach(behavior => behavior.SyncData(saveGame));
            return saveGame;
        }

        /// <summary>The clock moves one day and the daily tick fires.</summary>
        public void AdvanceDay()
        {
            Days++;
            CampaignEvents.DailyTickEvent.Invoke(null);
        }

        /// <summary>
        /// From "hero_main_options" each token leads to the first line whose condition holds; its text
        /// is said and its consequence runs. The conversation ends at a token with no such line.
        /// </summary>
        public List<string> Talk(Hero hero)
        {
            Hero.OneToOneConversationHero = hero;
            List<string> said = new List<string>();
            string token = "hero_main_options";
            ConversationLine line;
            // Always takes the first line whose condition holds, in the order the lines were
            // added; the game would instead let the player choose among the offered player lines.
            while (null != (line = Lines.Find(candidate => candidate.InputToken == token && (null == candidate.Condition || candidate.Condition()))))
            {
                said.Add(MBTextManager.Fill(line.Text));
                line.Consequence?.Invoke();
                token = line.OutputToken;
            }
            return said;
        }
    }
}

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class MakePregnantAction
    {
        public static void Apply(Hero mother)
        {
            mother.IsPregnant = true;
            Campaign.Current.CampaignBehaviorManager.GetBehavior<PregnancyCampaignBehavior>().AddPregnancy(mother);
        }
    }
}

namespace TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors
{
    /// <summary>
    /// The game's own pregnancy system: each day it lists a visit for every married couple, and each
    /// visit makes the wife pregnant.
    /// </summary>
    public class PregnancyCampaignBehavior : CampaignBehaviorBase
    {
        private class SpouseVisit
        {
            public Hero Spouse1;
            public Hero Spouse2;
        }

        private class Pregnancy
        {
            public Hero Mother;
        }

        private readonly List<SpouseVisit> _spouseVisits = new List<SpouseVisit>();
        private readonly List<Pregnancy> _heroPregnancies = new List<Pregnancy>();

        public override void RegisterEvents() => CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, DailyTick);

        /// <summary>
        /// Syncs nothing in this stub, so the pregnancy list starts empty after a load; the game's
        /// behaviour keeps its pregnancies in the save.
        /// </summary>
        public override void SyncData(IDataStore dataStore) { }

        internal void AddPregnancy(Hero mother) => _heroPregnancies.Add(new Pregnancy { Mother = mother });

        private void DailyTick()
        {
            foreach (Hero wife in Campaign.Current.Heroes.Where(hero => hero.IsFemale && null != hero.Spouse))
            {
                _spouseVisits.Add(new SpouseVisit { Spouse1 = wife.Spouse, Spouse2 = wife });
            }
            RefreshSpouseVisits();
        }

        // Kept out of line so that a Harmony patch on it always runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshSpouseVisits()
        {
            foreach (SpouseVisit visit in _spouseVisits.Where(visit => !visit.Spouse2.IsPregnant))
            {
                // Every visit here makes the wife pregnant; in the game a visit leads to pregnancy
                // only by chance.
                Actions.MakePregnantAction.Apply(visit.Spouse2);
            }
            _spouseVisits.Clear();
        }
    }
}
