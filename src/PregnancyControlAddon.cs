/*
 * Replaces the game's automatic spouse-visit pregnancies with a scheme driven by dialogue. A
 * Harmony prefix on PregnancyCampaignBehavior.RefreshSpouseVisits removes every spouse visit whose
 * Spouse1 or Spouse2 is the human player from the behavior's private list, unless Config enables
 * the default system. SexBehavior adds an ask line and a reply line to conversations with the
 * player's spouse. An accepted request stores a cooldown date for the spouse and, if a probability
 * roll passes, a future pregnancy date for the female partner. The daily tick applies
 * MakePregnantAction once a stored date has passed, and SyncData saves both dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.SandBox.CampaignBehaviors;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;


namespace PregnancyControl;

[HarmonyPatch(typeof(PregnancyCampaignBehavior), "RefreshSpouseVisits")]
public class RefreshSpouseVisitsPatch
{
    /// <summary>
    /// Resolved once by reflection in the static constructor; any of them may stay null if a name
    /// is not found, and the removal method then does nothing.
    /// </summary>
    private static System.Reflection.FieldInfo m_spouse1Field = null;
    private static System.Reflection.FieldInfo m_spouse2Field = null;
    private static System.Reflection.FieldInfo m_spouseVisitListField = null;
    static RefreshSpouseVisitsPatch() 
    {
        m_spouseVisitListField = AccessTools.Field(typeof(PregnancyCampaignBehavior), "_spouseVisits");
        Type spouseVisitType = AccessTools.Inner(typeof(PregnancyCampaignBehavior), "SpouseVisit");
        m_spouse1Field = AccessTools.Field(spouseVisitType, "Spouse1");
        m_spouse2Field = AccessTools.Field(spouseVisitType, "Spouse2");
    }

    /// <summary>
    /// Returns true, so the original RefreshSpouseVisits still runs, now on the trimmed list.
    /// </summary>
    public static bool Prefix(PregnancyCampaignBehavior __instance)
    {
        _removeMainHeroInSpouseVisits(__instance);

        return true;
    }

    private static void _removeMainHeroInSpouseVisits(PregnancyCampaignBehavior instance)
    {
        // With the default system enabled, the player's spouse visits are left in the list and the
        // game handles them as usual.
        if (Config.Instance.EnableDefaultPregnancySystem)
        {
            return;
        }

        if (null == instance)
        {
            return;
        }

        if (null == m_spouseVisitListField || null == m_spouse1Field || null == m_spouse2Field)
        {
            return;
        }
        object spouseVisitList = m_spouseVisitListField.GetValue(instance);
        if (null == spouseVisitList)
        {
            return;
        }


        //获取List中的Remove方法，调用RemoveAll方法
        Predicate<object> predicateFunc = (object spouseVisitObj) =>
            null != m_spouse1Field.GetValue(spouseVisitObj) && ((Hero)m_spouse1Field.GetValue(spouseVisitObj)).IsHumanPlayerCharacter ||
            null != m_spouse2Field.GetValue(spouseVisitObj) && ((Hero)m_spouse2Field.GetValue(spouseVisitObj)).IsHumanPlayerCharacter;
        // RemoveAll is looked up on the declared field type and invoked by reflection, because the
        // list's element type is a non-public nested type; it returns the number of entries
        // removed, which is logged below.
        System.Reflection.MethodInfo listRemoveAllMethod = m_spouseVisitListField.FieldType.GetMethod("RemoveAll");
        if (null == listRemoveAllMethod)
        {
            return;
        }
        object removeNum = listRemoveAllMethod.Invoke(spouseVisitList, new object[] {predicateFunc} );
        Utility.DebugDisplayMessage("RefreshSpouseVisitsPatch:_removeMainHeroInSpouseVisits Success! Delete Nums : " + removeNum.ToString());

    }
}

/// <summary>
/// 习惯使用Beahevior+CampiagnEvent来实现定时事件，后面可以在Beahevior中使用OnDailyTick事件实现定日触发
/// </summary>
public class SexBehavior : CampaignBehaviorBase
{
    /// <summary>
    /// 夫妻之间能进行性的时间
    /// </summary>
    private Dictionary<Hero, CampaignTime> m_spouseEnableSexTimeMap = new Dictionary<Hero, CampaignTime>();
    /// <summary>
    /// Due dates are keyed by the hero who will carry the child, which may be the main hero rather
    /// than the spouse.
    /// </summary>
    private Dictionary<Hero, CampaignTime> m_spousePregnantTimeMap = new Dictionary<Hero, CampaignTime>();


    /// <summary>
    /// Static, but assigned in the instance constructor, so each new SexBehavior reassigns it.
    /// </summary>
    private static FieldInfo m_pregnancyMotherField = null;
    private static FieldInfo m_heroPregnanciesField = AccessTools.Field(typeof(PregnancyCampaignBehavior), "_heroPregnancies");
    private Type m_pregnancyType = null;

    public SexBehavior()
    {
        m_pregnancyType = AccessTools.Inner(typeof(PregnancyCampaignBehavior), "Pregnancy");
        m_pregnancyMotherField = AccessTools.Field(m_pregnancyType, "Mother");
    }


    public override void RegisterEvents()
    {
        // 为当前会话添加对话
        CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, OnSessionLaunched);

        // 日事件，用于检测是否需要怀孕
        CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, DailyTick);
    }

    //  在此处定义需要序列化的一些事件变量
    public override void SyncData(IDataStore dataStore)
    {
        // These keys identify the data in save files; renaming them means older saves no longer
        // load these dictionaries.
        dataStore.SyncData("m_spouseEnableSexTimeMap", ref m_spouseEnableSexTimeMap);
        dataStore.SyncData("m_spousePregnantTimeMap", ref m_spousePregnantTimeMap);
    }

    public void OnSessionLaunched(CampaignGameStarter starter)
    {
        // 将对话添加到会话启动时
        _addSexDialogs(starter);
    }

    public void DailyTick()
    {
        _checkNewPregnancies();
    }

    /// <summary>
    /// 添加性行为对话
    /// </summary>
    /// <param name="starter"></param>
    private void _addSexDialogs(CampaignGameStarter starter)
    {
        // Adds the ask option to the main hero menu; its condition fills SEXY_ASK before the line
        // is shown.
        starter.AddPlayerLine(
            "hero_sex_ask",
            "hero_main_options",
            "hero_sex_reply",
            "{SEXY_ASK}", // 注意要使用大括号
            conversation_player_sex_ask_on_condition,
            conversation_player_sex_ask_on_consequence);


        // The reply leads back to lord_pretalk; its condition chooses the text and records the
        // timers, and it has no consequence.
        starter.AddDialogLine(
            "hero_sex_reply",
            "hero_sex_reply",
            "lord_pretalk",
            "{SEX_REPLY}", // 注意要使用大括号
            conversation_player_sex_reply_on_condition,
            null);

    }

    /// <summary>
    /// Sets the ask text and shows the option only when the conversation partner is married to the
    /// main hero and is not a prisoner.
    /// </summary>
    public bool conversation_player_sex_ask_on_condition()
    {
        Hero heroTarget = Hero.OneToOneConversationHero;
        // 使用text获取不到文本，这里选用textobject来获取文本内容
        TextObject txtObject = new TextObject("{=pcm_sex_ask_1}I want to have sex with you.");
        MBTextManager.SetTextVariable("SEXY_ASK", txtObject.ToString());

        return heroTarget.Spouse == Hero.MainHero && !heroTarget.IsPrisoner;
    }


    /// <summary>
    /// Left empty; the state changes happen in the reply condition instead.
    /// </summary>
    public void conversation_player_sex_ask_on_consequence()
    {

    }

    /// <summary>
    /// Checks run in order: the main hero is pregnant, then the spouse is pregnant, then the
    /// spouse's cooldown. Only when all three pass are the timers recorded. The method always
    /// returns true, so this one reply line covers every outcome.
    /// </summary>
    public bool conversation_player_sex_reply_on_condition()
    {
        Hero heroMain = Hero.MainHero;
        Hero heroTarget = Hero.OneToOneConversationHero;
        TextObject txtObject = TextObject.Empty;

        if (heroMain.IsPregnant)
        {
            txtObject = new TextObject("{=pcm_sex_reply_me_preg_1}You are pregant. Not this time.");
        }
        else if (heroTarget.IsPregnant)
        {
            txtObject = new TextObject("{=pcm_sex_reply_sp_preg_1}I'm pregant. Not this time.");
        }
        else if (!_isCurrentSexEnable(heroTarget))
        {
            if (heroTarget.IsFemale)
            {
                txtObject = new TextObject("{=pcm_sex_reply_dis_fe_1}Not this time. Wait a few days please.");
            }
            else
            {
                txtObject = new TextObject("{=pcm_sex_reply_dis_ma_1}Not this time. Wait a few days please.");
            }
        }
        else
        {
            txtObject = new TextObject("{=pcm_sex_reply_suc_1}OK.");

            _recordSexEnableTime(heroTarget);
            _recordPregnantTime(heroTarget);
        }

        MBTextManager.SetTextVariable("SEX_REPLY", txtObject.ToString());
        return true;
    }

    private void _recordSexEnableTime(Hero spouse)
    {
        if (null == spouse || spouse.IsDead)
        {
            return;
        }

        // The cooldown length in days is drawn from the configured minimum and maximum delay.
        CampaignTime enableSexTime = CampaignTime.DaysFromNow(MBRandom.RandomInt(Config.Instance.MinSexDelayTime, Config.Instance.MaxSexDelayTime));

        if (m_spouseEnableSexTimeMap.ContainsKey(spouse))
        {
            // Keeps the later of the stored date and the new date, so a new request never shortens
            // a cooldown. For example, if day 10 is stored and the new date is day 8, the entry
            // stays at day 10.
            m_spouseEnableSexTimeMap[spouse] = m_spouseEnableSexTimeMap[spouse] >= enableSexTime ?
                                               m_spouseEnableSexTimeMap[spouse] : enableSexTime;
        }
        else
        {
            m_spouseEnableSexTimeMap.Add(spouse, enableSexTime);
        }

        Utility.DebugDisplayMessage("SexBehavior:_recordSexEnableTime Success! enableSexTime : " + m_spouseEnableSexTimeMap[spouse].ToString());
    }

    private bool _isCurrentSexEnable(Hero spouse)
    {
        // A spouse without an entry has never been refused and is always available.
        if (!m_spouseEnableSexTimeMap.ContainsKey(spouse))
        {
            return true;
        }

        // 有效时间大于0则可以进行性行为
        return m_spouseEnableSexTimeMap[spouse].ElapsedDaysUntilNow > 0;
    }

    private void _recordPregnantTime(Hero spouse)
    {
        Hero heroMain = Hero.MainHero;
        // 选择出女性主体
        Hero heroTarget = null != spouse && spouse.IsFemale && !spouse.IsPrisoner ? spouse :
                          null != spouse && !spouse.IsFemale && null != heroMain && heroMain.IsFemale && !heroMain.IsPrisoner ? heroMain : null;

        if (null == heroTarget)
        {
            return;
        }

        // 根据概率计算是否要怀孕
        if (MBRandom.RandomFloatRanged(0, 1) > Config.Instance.PrenancyProbability)
        {
            return;
        }

        CampaignTime pregnantTime = CampaignTime.DaysFromNow(MBRandom.RandomInt(Config.Instance.MinPrenancyDelayTime, Config.Instance.MaxPrenancyDelayTime));

        if (m_spousePregnantTimeMap.ContainsKey(heroTarget))
        {
            // Uses the same later-date rule as the cooldown map, so repeated requests cannot bring
            // a pending pregnancy forward.
            m_spousePregnantTimeMap[heroTarget] = m_spousePregnantTimeMap[heroTarget] >= pregnantTime ?
                                                  m_spousePregnantTimeMap[heroTarget] : pregnantTime;
        }
        else
        {
            m_spousePregnantTimeMap.Add(heroTarget, pregnantTime);
        }

        Utility.DebugDisplayMessage("SexBehavior:_recordPregnantTime Success! pregnantTime : " + m_spousePregnantTimeMap[heroTarget].ToString());
    }

    private void _checkNewPregnancies()
    {
        // Due heroes are collected first because removing keys while enumerating the dictionary
        // would throw.
        List<Hero> needRemoveHeroList = new List<Hero>();

        // 字典遍历用KeyValuePair<TKey, Tvalue>
        foreach (KeyValuePair<Hero, CampaignTime> entry in m_spousePregnantTimeMap)
        {
            if (entry.Value.ElapsedDaysUntilNow > 0)
            {
                needRemoveHeroList.Add(entry.Key);
            }
        }

        foreach (Hero eHero in needRemoveHeroList)
        {
            // Skips heroes who are already pregnant, dead, or tracked in the game's own pregnancy
            // list.
            if (!eHero.IsPregnant && !eHero.IsDead && !_isMotherInPregnancy(eHero))
            {
                TaleWorlds.CampaignSystem.Actions.MakePregnantAction.Apply(eHero);
            }

            // The entry is removed even when a check blocked the action, so a blocked due date is
            // dropped rather than retried on the next day.
            m_spousePregnantTimeMap.Remove(eHero);
            Utility.DebugDisplayMessage("SexBehavior:_checkNewPregnancies Remove! Hero : " + eHero.Name.ToString());
        }
    }

    /// <summary>
    /// Scans the behavior's _heroPregnancies entries for one whose Mother is this hero. The method
    /// returns false if the behavior, either reflected field, or the list cannot be obtained.
    /// </summary>
    private bool _isMotherInPregnancy(Hero mother)
    {
        // 利用反射看看此Hero有没有Pregancy
        PregnancyCampaignBehavior pregnancyBehavior = Campaign.Current.CampaignBehaviorManager.GetBehavior<PregnancyCampaignBehavior>();
        if (null == pregnancyBehavior)
        {
            return false;
        }

        if (null == m_pregnancyMotherField || null == m_heroPregnanciesField)
        {
            return false;
        }

        // 这里类型是PregnancyCampaignBehavior.Pregnancy
        System.Collections.IEnumerable pregnancyList = (System.Collections.IEnumerable)m_heroPregnanciesField.GetValue(pregnancyBehavior);
        if (null == pregnancyList)
        {
            return false;
        }

        bool isInList = false;
        foreach (var pregnancy in pregnancyList)
        {
            Hero motherHero = (Hero)m_pregnancyMotherField.GetValue(pregnancy);
            // This compares Hero references, so it matches only the same Hero object.
            if (null != motherHero && motherHero == mother)
            {
                isInList = true;
                break;
            }
        }

        return isInList;
    }
}
