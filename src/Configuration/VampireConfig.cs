/*
 * Creates and holds every tunable setting of the vampire mod as BepInEx config entries, all bound
 * once in the constructor against one ConfigFile. Numeric entries go through private helpers that
 * attach an inclusive AcceptableValueRange and an IsAdminOnly attribute. String entries go through
 * a helper that attaches only the attribute. Callers keep the entry and read its Value when they
 * need it, so edits made after construction show up on the next read. Capacity, MaxEitr and
 * EitrRegen combine the current values with a skill level by passing them to the rule classes in
 * Core.
 */
namespace Vampirizm.Configuration;

/// <summary>
/// Holds no state of its own beyond the entry references. Every number or string it exposes lives
/// inside a BepInEx ConfigEntry, so the ConfigFile passed to the constructor remains the store
/// behind all of them.
/// </summary>
internal sealed class VampireConfig
{
    /// <summary>
    /// Default text for the Blood items entry: comma-separated PrefabId:blood pairs, so
    /// "RawMeat:10" makes one RawMeat worth 10 blood and "GiantBloodSack:35" one sack worth 35. The
    /// default has a space after each comma. It is internal, so other code can read the same
    /// default the entry was created with.
    /// </summary>
    internal const string DefaultBloodItems = "RawMeat:10, DeerMeat:10, NeckTail:6, WolfMeat:15, LoxMeat:20, SerpentMeat:20, ChickenMeat:10, HareMeat:12, BjornMeat:18, AsksvinMeat:22, VoltureMeat:22, Bloodbag:25, GiantBloodSack:35";

    /// <summary>
    /// Each property is get-only and assigned exactly once in the constructor. The entry object
    /// never changes afterwards; only its Value does. A number copied out of Value into another
    /// field will not follow later edits, while a reference to the entry will.
    /// </summary>
    internal BepInEx.Configuration.ConfigEntry<bool> BloodHuntsEnabled { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BaseCapacity { get; }
    internal BepInEx.Configuration.ConfigEntry<float> CapacityPerLevel { get; }
    internal BepInEx.Configuration.ConfigEntry<float> InitialBloodFraction { get; }
    internal BepInEx.Configuration.ConfigEntry<float> HealthPerBlood { get; }
    internal BepInEx.Configuration.ConfigEntry<float> StaminaPerBlood { get; }
    internal BepInEx.Configuration.ConfigEntry<float> RegenPerBlood { get; }
    internal BepInEx.Configuration.ConfigEntry<float> DrainPerMinute { get; }
    internal BepInEx.Configuration.ConfigEntry<float> DeathBloodKept { get; }
    /// <summary>
    /// Raw list text with no range or format check. Whatever reads it must split and parse the
    /// PrefabId:blood pairs itself and deal with malformed or empty text.
    /// </summary>
    internal BepInEx.Configuration.ConfigEntry<string> BloodItems { get; }
    internal BepInEx.Configuration.ConfigEntry<bool> AllowMeads { get; }
    internal BepInEx.Configuration.ConfigEntry<float> FoodBurnMultiplier { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BloodFoodDuration { get; }
    internal BepInEx.Configuration.ConfigEntry<float> XpPerItemBlood { get; }
    internal BepInEx.Configuration.ConfigEntry<float> SunDamage { get; }
    internal BepInEx.Configuration.ConfigEntry<float> SunDamageFraction { get; }
    internal BepInEx.Configuration.ConfigEntry<float> SunInterval { get; }
    internal BepInEx.Configuration.ConfigEntry<float> SunWarning { get; }
    internal BepInEx.Configuration.ConfigEntry<float> SunTwilight { get; }
    internal BepInEx.Configuration.ConfigEntry<float> RainSunMultiplier { get; }
    internal BepInEx.Configuration.ConfigEntry<float> ThunderstormSunMultiplier { get; }
    internal BepInEx.Configuration.ConfigEntry<float> SwampSunMultiplier { get; }
    internal BepInEx.Configuration.ConfigEntry<float> MistlandsSunMultiplier { get; }
    internal BepInEx.Configuration.ConfigEntry<float> AshlandsSunMultiplier { get; }
    internal BepInEx.Configuration.ConfigEntry<string> SlimeItem { get; }
    internal BepInEx.Configuration.ConfigEntry<float> SlimeDuration { get; }
    internal BepInEx.Configuration.ConfigEntry<string> SlimeEmote { get; }
    internal BepInEx.Configuration.ConfigEntry<string> SilverItems { get; }
    internal BepInEx.Configuration.ConfigEntry<float> WeaknessMultiplier { get; }
    internal BepInEx.Configuration.ConfigEntry<string> SilverContactItems { get; }
    internal BepInEx.Configuration.ConfigEntry<float> SilverContactDamage { get; }
    internal BepInEx.Configuration.ConfigEntry<float> SilverContactInterval { get; }
    /// <summary>
    /// Enum-typed entry. Its value can only be one of the Combat.SpiritRule members, which is why
    /// it is bound inline rather than through the float, int or string helpers.
    /// </summary>
    internal BepInEx.Configuration.ConfigEntry<Vampirizm.Combat.SpiritRule> SpiritDamageRule { get; }
    internal BepInEx.Configuration.ConfigEntry<float> UnarmedDamageMultiplier { get; }
    /// <summary>
    /// Donors, NeverDonors and NoHoldDonors are plain comma-separated prefab ID strings. This class
    /// only stores them; it does not check membership or overlap between the three lists.
    /// </summary>
    internal BepInEx.Configuration.ConfigEntry<string> Donors { get; }
    internal BepInEx.Configuration.ConfigEntry<string> NeverDonors { get; }
    internal BepInEx.Configuration.ConfigEntry<string> NoHoldDonors { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BiteRange { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BiteInterval { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BiteDamage { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BloodPerDamage { get; }
    internal BepInEx.Configuration.ConfigEntry<float> XpPerBlood { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BiteMaxDuration { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BiteCooldown { get; }
    internal BepInEx.Configuration.ConfigEntry<string> BiteEmote { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BiteEmoteSpeed { get; }
    internal BepInEx.Configuration.ConfigEntry<string> BiteSound { get; }
    internal BepInEx.Configuration.ConfigEntry<string> BiteBloodEffect { get; }
    /// <summary>
    /// Two separate switches govern conversion by bite. BiteConversion is admin-only, while
    /// AcceptBiteConversion is bound without the admin attribute as a per-player setting.
    /// </summary>
    internal BepInEx.Configuration.ConfigEntry<bool> BiteConversion { get; }
    internal BepInEx.Configuration.ConfigEntry<bool> AcceptBiteConversion { get; }
    internal BepInEx.Configuration.ConfigEntry<string> RuneBlockedWeather { get; }
    internal BepInEx.Configuration.ConfigEntry<bool> RuneRequiresOpenSky { get; }
    internal BepInEx.Configuration.ConfigEntry<string> RuneStartEffects { get; }
    internal BepInEx.Configuration.ConfigEntry<string> RuneStrikeEffects { get; }
    internal BepInEx.Configuration.ConfigEntry<float> EitrLevel { get; }
    internal BepInEx.Configuration.ConfigEntry<float> EitrBase { get; }
    internal BepInEx.Configuration.ConfigEntry<float> EitrPerLevel { get; }
    internal BepInEx.Configuration.ConfigEntry<float> EitrRegenBase { get; }
    internal BepInEx.Configuration.ConfigEntry<float> EitrRegenBonus { get; }
    internal BepInEx.Configuration.ConfigEntry<float> EitrRegenLevels { get; }
    internal BepInEx.Configuration.ConfigEntry<float> HudOffsetX { get; }
    internal BepInEx.Configuration.ConfigEntry<float> HudOffsetY { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BloodRageLevel { get; }
    internal BepInEx.Configuration.ConfigEntry<float> DashLevel { get; }
    internal BepInEx.Configuration.ConfigEntry<float> DashCost { get; }
    internal BepInEx.Configuration.ConfigEntry<float> DashCooldown { get; }
    internal BepInEx.Configuration.ConfigEntry<float> DashDistance { get; }
    internal BepInEx.Configuration.ConfigEntry<float> DashSpeed { get; }
    internal BepInEx.Configuration.ConfigEntry<float> InvisibilityLevel { get; }
    internal BepInEx.Configuration.ConfigEntry<float> InvisibilityCost { get; }
    internal BepInEx.Configuration.ConfigEntry<float> InvisibilityCooldown { get; }
    internal BepInEx.Configuration.ConfigEntry<float> InvisibilityDrainPerMinute { get; }
    internal BepInEx.Configuration.ConfigEntry<string> InvisibilityEffect { get; }
    internal BepInEx.Configuration.ConfigEntry<string> InvisibilitySound { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BatFormLevel { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BatFormCost { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BatFormCooldown { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BatFormSpeed { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BatSprintMultiplier { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BatFormDrainPerMinute { get; }
    internal BepInEx.Configuration.ConfigEntry<string> BatTransformSounds { get; }
    internal BepInEx.Configuration.ConfigEntry<string> BatNoiseSounds { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BatNoiseInterval { get; }
    internal BepInEx.Configuration.ConfigEntry<string> BatFlapSounds { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BatFlapInterval { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BatBiteDamage { get; }
    internal BepInEx.Configuration.ConfigEntry<float> BatBiteBlood { get; }
    internal BepInEx.Configuration.ConfigEntry<string> FriendlyCreatures { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbBaseEitr { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbSkillEitrReduction { get; }
    /// <summary>
    /// OrbBaseBats and OrbBatsPerLevel are the only int entries. They are bound through BindInt, so
    /// the bat counts stay whole numbers within their ranges.
    /// </summary>
    internal BepInEx.Configuration.ConfigEntry<int> OrbBaseBats { get; }
    internal BepInEx.Configuration.ConfigEntry<int> OrbBatsPerLevel { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbBatDamage { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbBiteInterval { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbSwarmDuration { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbShieldDuration { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbShieldPerLevel { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbBatHealth { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbConeAngle { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbRange { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbBloodPerBat { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbShieldAbsorb { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbCastDelay { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbSkillPerCast { get; }
    internal BepInEx.Configuration.ConfigEntry<float> OrbSkillPerBite { get; }
    internal BepInEx.Configuration.ConfigEntry<bool> OrbTargetBosses { get; }

    /// <summary>
    /// Binds every entry. BepInEx identifies an entry by its section and key together, so renaming
    /// either one here binds a fresh entry at its default and leaves the previously stored value
    /// unread.
    /// </summary>
    internal VampireConfig(BepInEx.Configuration.ConfigFile config)
    {
        // Bool entries take no value range, so this one is bound directly with a null range and
        // only the admin attribute.
        BloodHuntsEnabled = config.Bind(
            "Blood hunts",
            "Enabled",
            true,
            new BepInEx.Configuration.ConfigDescription("Allow the server to assign new blood hunts.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // The five-argument Bind overload places the entry in the "Blood" section, so every entry
        // from here through "Blood kept on death" lands in that section.
        BaseCapacity = Bind(config, "Base capacity", 100f, 1f, 10000f, "Blood capacity at skill level zero.");
        CapacityPerLevel = Bind(config, "Capacity per level", 2f, 0f, 1000f, "Additional blood capacity per skill level.");
        // Range 0 to 1, so the stored value is always a fraction of capacity. A file value above 1
        // is clamped to 1 by the range.
        InitialBloodFraction = Bind(config, "Initial blood fraction", 0.25f, 0f, 1f, "Fraction of capacity granted once on conversion.");
        HealthPerBlood = Bind(config, "Health per blood", 0.8f, 0f, 100f, "Maximum health added per unit of stored blood. Added on top of food health.");
        StaminaPerBlood = Bind(config, "Stamina per blood", 0.5f, 0f, 100f, "Maximum stamina added per unit of stored blood. Added on top of food stamina.");
        RegenPerBlood = Bind(config, "Health regen per blood", 0.04f, 0f, 100f, "Health restored every 10 seconds per unit of stored blood. Added on top of food regeneration.");
        DrainPerMinute = Bind(config, "Drain per minute", 3f, 0f, 1000f, "Blood lost per minute of active play while alive. Scaled by the world food rate.");
        // Also limited to 0 to 1, so the kept share of stored blood can never exceed the whole
        // amount or go negative.
        DeathBloodKept = Bind(config, "Blood kept on death", 0.5f, 0f, 1f, "Fraction of stored blood kept when a vampire dies. 0.5 halves the blood, 1 keeps all of it.");

        // Bound through AdminString, so any text is accepted, including an empty string.
        // Validating the pairs is left to the code that reads the entry.
        BloodItems = AdminString(config, "Feeding", "Blood items", DefaultBloodItems, "Comma-separated PrefabId:blood pairs that a vampire can drink from the inventory or hotbar. One item is consumed per use; blood above capacity is lost. Bloody stew always grants 35 blood independently of this list.");
        AllowMeads = config.Bind("Feeding", "Allow meads", true, new BepInEx.Configuration.ConfigDescription("Vampires can drink meads and other consumables that only apply a status effect. Food is always refused.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // Passing a section name as the second argument selects the seven-parameter Bind overload.
        // The "Feeding" entries therefore do not fall into the "Blood" section like the ones
        // above.
        FoodBurnMultiplier = Bind(config, "Feeding", "Food burn multiplier", 2f, 1f, 10f, "How many times faster food bar entries run out for a vampire. 2 halves durations except Bloody stew, which keeps its own timer.");
        BloodFoodDuration = Bind(config, "Feeding", "Blood item food time", 1200f, 10f, 7200f, "Food timer in seconds that a drunk blood item puts in the food list, before the burn multiplier. The same item can be drunk again once half of it has burnt, like vanilla food. The entry adds no stats. Bloody stew uses 1500 seconds instead.");
        // The key "Experience per blood" is also used in the Bite section. The two are distinct
        // entries because the section differs.
        XpPerItemBlood = Bind(config, "Feeding", "Experience per blood", 2f, 0f, 100f, "Vampirism experience per unit of item blood absorbed. Absorbing less than half the portion gradually reduces this rate.");

        // Weakness is shorthand for binding a float in the "Weaknesses" section. String entries
        // and SpiritDamageRule reach the same section by naming it explicitly.
        SunDamage = Weakness(config, "Sun damage", 2f, 0f, 1000f, "Flat damage per sunlight tick. Armor and resistances do not reduce it.");
        SunDamageFraction = Weakness(config, "Sun damage fraction", 0.02f, 0f, 1f, "Additional damage per sunlight tick as a fraction of maximum health.");
        // The lower bound of 0.25 keeps the tick interval positive. A stored 0.1 is clamped up to
        // 0.25.
        SunInterval = Weakness(config, "Sun interval", 2f, 0.25f, 60f, "Seconds between sunlight ticks.");
        SunWarning = Weakness(config, "Sun warning", 3f, 0f, 60f, "Seconds between the warning and the first sunlight tick.");
        SunTwilight = Weakness(config, "Sun twilight", 60f, 0f, 600f, "Real seconds after sunrise and before sunset when the sun does not burn yet.");
        RainSunMultiplier = Weakness(config, "Rain sun multiplier", 0.5f, 0f, 10f, "Sunlight damage multiplier in wet weather. Zero disables burning.");
        ThunderstormSunMultiplier = Weakness(config, "Thunderstorm sun multiplier", 0f, 0f, 10f, "Sunlight damage multiplier during a thunderstorm; replaces the rain multiplier. Zero disables burning.");
        SwampSunMultiplier = Weakness(config, "Swamp sun multiplier", 0f, 0f, 10f, "Sunlight damage multiplier in the Swamp. Combined with the weather multiplier. Zero disables burning.");
        MistlandsSunMultiplier = Weakness(config, "Mistlands sun multiplier", 0f, 0f, 10f, "Sunlight damage multiplier in the Mistlands. Combined with the weather multiplier. Zero disables burning.");
        AshlandsSunMultiplier = Weakness(config, "Ashlands sun multiplier", 0.5f, 0f, 10f, "Sunlight damage multiplier in the Ashlands. Combined with the weather multiplier. Zero disables burning.");
        SlimeItem = AdminString(config, "Weaknesses", "Slime item", "Ooze", "Prefab ID of the full-duration sun protection item. Guck always provides half the duration.");
        // The minimum equals the default of 600, so the duration can only be raised. A stored 300
        // is clamped to 600.
        SlimeDuration = Weakness(config, "Slime duration", 600f, 600f, 7200f, "Seconds of sun protection per full-duration application. Guck lasts half as long. Apply again once the effect ends. Any Wet effect removes it.");
        SlimeEmote = AdminString(config, "Weaknesses", "Slime emote", "", "Vanilla emote played when applying slime (for example: flex, cheer). Empty plays the eat animation.");
        SilverItems = AdminString(config, "Weaknesses", "Silver items", "SwordSilver, MaceSilver, KnifeSilver, ArrowSilver", "Comma-separated prefab IDs of silver weapons and ammunition.");
        // The lower bound is 1, so this multiplier can never reduce silver or spirit damage, only
        // leave it unchanged or increase it.
        WeaknessMultiplier = Weakness(config, "Silver and spirit multiplier", 2f, 1f, 100f, "Damage multiplier for silver or spirit hits on a vampire. Applied once; silver plus spirit does not stack.");
        // Bound inline because the helpers only handle float, int and string. It keeps the admin
        // attribute like the rest of the section.
        SpiritDamageRule = config.Bind("Weaknesses", "Spirit rule", Combat.SpiritRule.WholeHit, new BepInEx.Configuration.ConfigDescription("WholeHit: any spirit damage multiplies the whole hit. SpiritOnly: without silver only the spirit part is multiplied.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        SilverContactItems = AdminString(config, "Weaknesses", "Silver contact items", "Silver, SilverOre, SilverNecklace, SwordSilver, MaceSilver, KnifeSilver, ArrowSilver, ShieldSilver", "Comma-separated prefab IDs of items that burn a vampire while carried anywhere in the inventory.");
        SilverContactDamage = Weakness(config, "Silver contact damage", 5f, 0f, 1000f, "Damage per silver contact tick for each inventory stack of silver. Armor does not reduce it. Zero disables it.");
        SilverContactInterval = Weakness(config, "Silver contact interval", 1f, 0.25f, 60f, "Seconds between silver contact ticks.");

        Donors = AdminString(config, "Bite", "Donors", "Boar, Deer, Deer_White, Neck, Hare, Hen, Chicken, Wolf, Wolf_cub, Bjorn, Lox, Lox_Calf, Goblin, GoblinArcher, GoblinShaman, GoblinBrute", "Exact creature prefab IDs a vampire can drink from. Unknown creatures are forbidden. Bosses and tamed creatures never qualify.");
        NeverDonors = AdminString(config, "Bite", "Never donors", "Greydwarf, Greydwarf_Elite, Greydwarf_Shaman, Greyling, Skeleton, Skeleton_Poison, Draugr, Draugr_Elite, Draugr_Ranged, Unbjorn, Ghost, Wraith, Blob, BlobElite, Surtling, StoneGolem, Seeker, SeekerBrute, SeekerBrood, Tick, Deathsquito", "Creatures that are never donors, even if also listed in Donors.");
        NoHoldDonors = AdminString(config, "Bite", "No hold donors", "Bjorn, Lox, GoblinBrute", "Donors that can be drunk from but are too large to immobilize.");
        // The default comes from Feeding.DrainRules.DefaultRange, and the accepted range is 1 to 6
        // inclusive.
        BiteRange = Bind(config, "Bite", "Range", Feeding.DrainRules.DefaultRange, 1f, 6f, "Maximum gap between bodies for the closest bite target inside the forward 45 degree cone.");
        // The comparison is exact equality. It matches a file value of 2.5 reliably because 2.5 is
        // exactly representable as a float; a value such as 2.49 does not match and is kept.
        if (BiteRange.Value == 2.5f)
        {
            // The overwrite goes through the entry's Value setter, so later readers see 1. It runs
            // on every construction, so a stored 2.5 is replaced by 1 each time this constructor
            // runs.
            BiteRange.Value = 1f;
        }
        BiteInterval = Bind(config, "Bite", "Tick interval", 1f, 0.25f, 5f, "Seconds between confirmed drain ticks.");
        // The minimum of 0.1 means bite damage per tick can never be configured to zero.
        BiteDamage = Bind(config, "Bite", "Damage per tick", 6f, 0.1f, 1000f, "Base damage per tick; ignores armor. Multiplied by Vampirism (1-5x) and Blood magic (1-2x), linearly over skill levels 1-100.");
        BloodPerDamage = Bind(config, "Bite", "Blood per damage", 1.5f, 0f, 100f, "Blood gained per point of damage actually dealt.");
        XpPerBlood = Bind(config, "Bite", "Experience per blood", 4f, 0f, 100f, "Vampirism skill experience per unit of bitten blood that entered a non-full bar.");
        // The minimum is one second, so a feeding session always lasts at least one second.
        BiteMaxDuration = Bind(config, "Bite", "Max duration", 2f, 1f, 60f, "Length of one feeding session in seconds.");
        BiteCooldown = Bind(config, "Bite", "Cooldown", 4f, 0f, 120f, "Seconds after a session before the next bite.");
        BiteEmote = AdminString(config, "Bite", "Emote", "cry", "Vanilla emote played while drinking (for example: cry, kneel). Empty plays a short interact animation.");
        // The range 0 to 2 includes 0, which is also the default.
        BiteEmoteSpeed = Bind(config, "Bite", "Emote speed", 0f, 0f, 2f, "Playback speed of the drinking emote. 0 stretches the whole emote over the session length.");
        BiteSound = AdminString(config, "Bite", "Sound", "sfx_leech_attack", "Vanilla sound prefab played when drinking starts and on every tick interval. Empty disables it.");
        BiteBloodEffect = AdminString(config, "Bite", "Blood effect", "vfx_player_hit", "Vanilla effect prefab spawned as small blood splats while drinking. Empty disables it.");
        // Admin-only switch for conversion by bite. It is paired with the local
        // AcceptBiteConversion entry on the next line.
        BiteConversion = config.Bind("Bite", "Bite converts players", true, new BepInEx.Configuration.ConfigDescription("A vampire bite turns a willing human player into a vampire.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // Uses the BepInEx Bind overload that takes a plain description string, so this entry has
        // no range and no IsAdminOnly attribute. It is one of only three such entries, the other
        // two being the HUD offsets.
        AcceptBiteConversion = config.Bind("Bite", "Accept conversion by bite", true, "Local consent: allow other vampires to turn this player by biting.");

        // Stored as one string. The class neither splits the keywords nor enforces
        // case-insensitivity; both are up to the reader of the entry.
        RuneBlockedWeather = AdminString(config, "Rune", "Blocked weather", "Rain, Storm, Snow, Mist, Fog, Ash", "Case-insensitive keywords; an environment whose name contains one is not a clear night. Wet weather always blocks.");
        RuneRequiresOpenSky = config.Bind("Rune", "Requires open sky", true, new BepInEx.Configuration.ConfigDescription("The ritual fails under a roof or inside a dungeon.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        RuneStartEffects = AdminString(config, "Rune", "Start effects", "fx_GP_Activation", "Comma-separated vanilla effect prefabs spawned when the ritual begins. Empty disables them.");
        RuneStrikeEffects = AdminString(config, "Rune", "Strike effects", "fx_Lightning_red, sfx_thunder", "Comma-separated vanilla effect prefabs spawned at the ritual's climax. Empty disables them.");

        // The Eitr entries are read together by MaxEitr and EitrRegen at the end of the class.
        // EitrLevel serves as the unlock level in both.
        EitrLevel = Bind(config, "Eitr", "Unlock level", 50f, 0f, 100f, "Vampirism skill level that grants a passive eitr bar.");
        EitrBase = Bind(config, "Eitr", "Base eitr", 50f, 0f, 1000f, "Maximum eitr at the unlock level.");
        EitrPerLevel = Bind(config, "Eitr", "Eitr per level", 5f, 0f, 100f, "Additional maximum eitr per skill level above the unlock level.");
        EitrRegenBase = Bind(config, "Eitr", "Base regen", 1f, 0f, 100f, "Eitr restored per second at the unlock level. Replaces the vanilla rate; armor and status effect bonuses still apply.");
        EitrRegenBonus = Bind(config, "Eitr", "Regen bonus", 1f, 0f, 100f, "Additional eitr per second for every regen step.");
        // Unlike the other Eitr entries, this one has a lower bound of 1 rather than 0.
        EitrRegenLevels = Bind(config, "Eitr", "Levels per regen bonus", 5f, 1f, 100f, "Skill levels above the unlock level per regen step.");

        // The HUD offsets have no range and no admin attribute, so any float in the file is
        // accepted as is, including negative values.
        HudOffsetX = config.Bind("HUD", "Offset X", 0f, "Blood bar horizontal offset from its spot right of the health bar and forsaken power.");
        HudOffsetY = config.Bind("HUD", "Offset Y", 0f, "Blood bar vertical offset from the bottom of the health bar.");

        // The property is declared among the weakness and combat entries but bound here in the
        // "Abilities" section. Its lower bound of 1 keeps bare-handed damage from being scaled
        // down.
        UnarmedDamageMultiplier = Bind(config, "Abilities", "Unarmed damage multiplier", 5f, 1f, 100f, "Bare-handed damage multiplier at Vampirism skill 100. Scales linearly from 1 at skill 0. Blood Rage uses its own skill multipliers instead.");
        BloodRageLevel = Bind(config, "Abilities", "Blood rage level", 20f, 0f, 100f, "Vampirism skill level required to activate Blood Rage.");
        DashLevel = Bind(config, "Abilities", "Dash level", 10f, 0f, 100f, "Vampirism skill level that unlocks the dash.");
        DashCost = Bind(config, "Abilities", "Dash blood cost", 5f, 0f, 1000f, "Blood spent per dash.");
        DashCooldown = Bind(config, "Abilities", "Dash cooldown", 2f, 0f, 60f, "Seconds between dashes.");
        // Range 1 to 20 meters, so a dash can never be configured shorter than one meter.
        DashDistance = Bind(config, "Abilities", "Dash distance", 10f, 1f, 20f, "Maximum dash length in meters. The dash stops before walls, steep slopes and creatures on its path.");
        DashSpeed = Bind(config, "Abilities", "Dash speed", 40f, 5f, 80f, "Base dash speed in meters per second, applied at 2x speed. The default 40 gives 80 m/s and a 10 m dash takes about 0.125 seconds.");
        InvisibilityLevel = Bind(config, "Abilities", "Invisibility level", 25f, 0f, 100f, "Vampirism skill level that unlocks invisibility.");
        InvisibilityCost = Bind(config, "Abilities", "Invisibility blood cost", 5f, 0f, 1000f, "Blood spent when activating invisibility.");
        InvisibilityCooldown = Bind(config, "Abilities", "Invisibility cooldown", 2f, 0f, 60f, "Seconds after invisibility ends before it can be activated again.");
        // Invisibility has a one-off activation cost and a separate continuous drain per minute.
        InvisibilityDrainPerMinute = Bind(config, "Abilities", "Invisibility blood drain per minute", 15f, 0f, 1000f, "Blood continuously spent while invisibility is active.");
        InvisibilityEffect = AdminString(config, "Abilities", "Invisibility effect", "vfx_odin_despawn", "Vanilla effect prefab puffed when the vampire fades or reappears. Empty disables it.");
        InvisibilitySound = AdminString(config, "Abilities", "Invisibility sound", "sfx_ghost_death", "Vanilla sound prefab played when the vampire fades or reappears. Empty disables it.");
        BatFormLevel = Bind(config, "Abilities", "Bat form level", 50f, 0f, 100f, "Vampirism skill level that unlocks the bat form.");
        // Bat form likewise has an entry cost and a continuous drain, set by BatFormDrainPerMinute
        // below.
        BatFormCost = Bind(config, "Abilities", "Bat form blood cost", 5f, 0f, 1000f, "Blood spent when entering bat form.");
        BatFormCooldown = Bind(config, "Abilities", "Bat form cooldown", 2f, 0f, 60f, "Seconds after bat form ends before it can be activated again.");
        BatFormSpeed = Bind(config, "Abilities", "Bat flight speed", 8f, 1f, 30f, "Horizontal and vertical flight speed in meters per second.");
        // The lower bound of 1 means sprinting in bat form is never slower than normal flight.
        BatSprintMultiplier = Bind(config, "Abilities", "Bat sprint speed multiplier", 2f, 1f, 5f, "Flight speed multiplier while the sprint key is held.");
        BatFormDrainPerMinute = Bind(config, "Abilities", "Bat form blood drain per minute", 20f, 0f, 1000f, "Additional blood lost per minute while flying as a bat.");
        // Transform, noise and flap sounds are comma-separated lists stored as single strings.
        // Choosing or playing from them happens outside this class.
        BatTransformSounds = AdminString(config, "Abilities", "Bat transform sounds", "sfx_raven_poof, sfx_bat_alerted", "Comma-separated vanilla sound prefabs all played when turning into a bat or back. Empty disables them.");
        BatNoiseSounds = AdminString(config, "Abilities", "Bat noise sounds", "sfx_bat_idle", "Comma-separated vanilla sound prefabs; one is picked at random for each bat squeak. Empty disables them.");
        // The minimum of 1 second keeps the average squeak gap positive.
        BatNoiseInterval = Bind(config, "Abilities", "Bat noise interval", 6f, 1f, 120f, "Average seconds between bat squeaks while flying. Each gap is randomized between half and one and a half times this.");
        BatFlapSounds = AdminString(config, "Abilities", "Bat flap sounds", "sfx_raven_flap", "Comma-separated vanilla sound prefabs; one is picked at random for each wing flap. Empty disables them.");
        BatFlapInterval = Bind(config, "Abilities", "Bat flap interval", 2.5f, 0.25f, 60f, "Average seconds between wing flap sounds while flying. Randomized like the noise interval.");
        BatBiteDamage = Bind(config, "Abilities", "Bat bite damage", 20f, 0.1f, 1000f, "Base damage for each bat bite tick. Multiplied by Vampirism (1-5x) and Blood magic (1-2x), linearly over skill levels 1-100.");
        BatBiteBlood = Bind(config, "Abilities", "Blood per bat bite", 5f, 0f, 1000f, "Blood restored for each successful bat bite tick, up to remaining capacity.");

        // A single comma-separated string of prefab IDs whose default holds one entry. Nothing
        // here checks it against the donor lists.
        FriendlyCreatures = AdminString(config, "Creatures", "Friendly to vampires", "Bat", "Comma-separated creature prefab IDs that never attack vampires. Vampires can still attack them.");

        // Starts the "Orb" section. Its keys "Base eitr" and "Range" also exist in the Eitr and
        // Bite sections and stay separate entries because the section differs.
        OrbBaseEitr = Bind(config, "Orb", "Base eitr", 55f, 0f, 1000f, "Eitr per orb cast (swarm and shield) before the Blood magic skill reduction.");
        // Limited to 0 to 1, so the configured reduction can at most remove the whole base eitr
        // cost.
        OrbSkillEitrReduction = Bind(config, "Orb", "Skill eitr reduction", 0.33f, 0f, 1f, "Fraction of the eitr cost removed at Blood magic 100, like vanilla staffs. Scales linearly with the skill.");
        // BindInt keeps the counts integral. The minimum of 1 means a base orb always summons at
        // least one bat.
        OrbBaseBats = BindInt(config, "Orb", "Base bats", 7, 1, 50, "Bats summoned by a base quality orb, for both swarm and shield.");
        OrbBatsPerLevel = BindInt(config, "Orb", "Bats per level", 2, 0, 20, "Additional bats per orb upgrade.");
        OrbBatDamage = Bind(config, "Orb", "Bat damage", 7f, 0f, 1000f, "Base pierce damage of one bat bite. Blood magic multiplies it from 1x at skill level 1 to 5x at level 100.");
        OrbBiteInterval = Bind(config, "Orb", "Bite interval", 3f, 0.5f, 60f, "Seconds between dives of one bat.");
        OrbSwarmDuration = Bind(config, "Orb", "Swarm duration", 15f, 1f, 300f, "Seconds the swarm attacks before it returns with blood or leaves.");
        // OrbShieldDuration and OrbShieldPerLevel are two separate entries; combining them by orb
        // quality is done outside this class.
        OrbShieldDuration = Bind(config, "Orb", "Shield duration", 200f, 1f, 3600f, "Seconds a base quality shield lasts.");
        OrbShieldPerLevel = Bind(config, "Orb", "Shield duration per level", 25f, 0f, 3600f, "Additional shield seconds per orb upgrade.");
        OrbBatHealth = Bind(config, "Orb", "Bat health", 15f, 1f, 10000f, "Health of one summoned bat.");
        OrbConeAngle = Bind(config, "Orb", "Cone angle", 30f, 1f, 180f, "Full aiming cone angle in degrees for the swarm target.");
        OrbRange = Bind(config, "Orb", "Range", 45f, 2f, 100f, "Maximum swarm target distance in meters.");
        OrbBloodPerBat = Bind(config, "Orb", "Blood per bat", 3f, 0f, 1000f, "Blood each surviving bat brings back from a donor creature.");
        // Range 0 to 1, so at most the whole hit is redirected to a shield bat; 0 leaves all of it
        // on the player.
        OrbShieldAbsorb = Bind(config, "Orb", "Shield absorb", 1f, 0f, 1f, "Fraction of a creature hit taken by the nearest shield bat instead of the player. One bat absorbs at most once per 0.5 seconds.");
        // The range 0 to 2 allows 0, at which the configured delay between cast start and the bats
        // leaving is zero.
        OrbCastDelay = Bind(config, "Orb", "Cast delay", 0.35f, 0f, 2f, "Seconds from the cast animation start until the bats leave the orb.");
        OrbSkillPerCast = Bind(config, "Orb", "Skill per cast", 1f, 0f, 100f, "Blood magic experience per orb cast.");
        OrbSkillPerBite = Bind(config, "Orb", "Skill per bite", 0.25f, 0f, 100f, "Blood magic experience per bat bite.");
        // The final bool entry, bound inline with the admin attribute like the other bools.
        OrbTargetBosses = config.Bind("Orb", "Target bosses", true, new BepInEx.Configuration.ConfigDescription("The swarm may be cast at bosses.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// Reads both capacity entries at call time and passes them with the level to
    /// Core.BloodRules.Capacity. A changed setting therefore takes effect on the next call without
    /// rebuilding this object.
    /// </summary>
    internal float Capacity(float level)
    {
        return Core.BloodRules.Capacity(level, BaseCapacity.Value, CapacityPerLevel.Value);
    }

    /// <summary>
    /// Hands the unlock level, base eitr and per-level bonus to Core.EitrRules.MaxEitr together
    /// with the current skill level. The current entry values are read on every call.
    /// </summary>
    internal float MaxEitr(float level)
    {
        return Core.EitrRules.MaxEitr(level, EitrLevel.Value, EitrBase.Value, EitrPerLevel.Value);
    }

    /// <summary>
    /// Passes all four regen-related values plus the level to Core.EitrRules.Regen. Any level-step
    /// arithmetic is done there, not here.
    /// </summary>
    internal float EitrRegen(float level)
    {
        return Core.EitrRules.Regen(level, EitrLevel.Value, EitrRegenBase.Value, EitrRegenBonus.Value, EitrRegenLevels.Value);
    }

    /// <summary>
    /// Convenience overload with the section fixed to "Blood". A call with a section string in
    /// second position has one more argument and resolves to the overload below instead.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<float> Bind(BepInEx.Configuration.ConfigFile config,
        string key, float value, float min, float max, string description)
    {
        return Bind(config, "Blood", key, value, min, max, description);
    }

    /// <summary>
    /// Same as the Blood overload but fixed to the "Weaknesses" section. It funnels into the full
    /// Bind, so these entries get the same range and admin attribute.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<float> Weakness(BepInEx.Configuration.ConfigFile config,
        string key, float value, float min, float max, string description)
    {
        return Bind(config, "Weaknesses", key, value, min, max, description);
    }

    /// <summary>
    /// Central float binder used by both shorthand overloads. It attaches an inclusive
    /// AcceptableValueRange, so BepInEx clamps out-of-range file values into [min, max]. min must
    /// stay below max, because AcceptableValueRange rejects a reversed range.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<float> Bind(BepInEx.Configuration.ConfigFile config,
        string section, string key, float value, float min, float max, string description)
    {
        return config.Bind(
            section,
            key,
            value,
            new BepInEx.Configuration.ConfigDescription(
                description,
                new BepInEx.Configuration.AcceptableValueRange<float>(min, max),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// Int counterpart of the float binder, with the same inclusive range and admin attribute. For
    /// example, a stored 60 for Base bats is clamped to 50.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<int> BindInt(BepInEx.Configuration.ConfigFile config,
        string section, string key, int value, int min, int max, string description)
    {
        return config.Bind(
            section,
            key,
            value,
            new BepInEx.Configuration.ConfigDescription(
                description,
                new BepInEx.Configuration.AcceptableValueRange<int>(min, max),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// String binder. The null range means BepInEx accepts any text, including empty, so every list
    /// or prefab ID bound here is only as valid as its consumer makes it.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<string> AdminString(BepInEx.Configuration.ConfigFile config,
        string section, string key, string value, string description)
    {
        return config.Bind(section, key, value, new BepInEx.Configuration.ConfigDescription(description, null,
            new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
}
