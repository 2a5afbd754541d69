// Stand-in for Valheim's Player (the player's body: controls, food, stamina and eitr, environment effects, save data).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public partial class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        /// <summary>A food can be eaten again once half of its time has burnt.</summary>
        public bool CanEatAgain() => m_item == null || m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private const int MaxFoods = 3;
    /// <summary>Seconds of resting (sheltered, near a fire) until the player is rested.</summary>
    private const float RestingTime = 20f;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_baseEitr;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_eiterRegen = 5f;
    public float m_eitrRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_maxCarryWeight = 300f;
    public float m_maxInteractDistance = 5f;
    public double m_wakeupTime;

    protected Skills m_skills;
    protected readonly List<Food> m_foods = new List<Food>();
    protected float m_stamina = 50f;
    protected float m_maxStamina = 50f;
    protected float m_eitr;
    protected float m_maxEitr;
    protected float m_staminaRegenTimer;
    protected float m_eitrRegenTimer;
    protected float m_foodUpdateTimer;
    protected float m_foodRegenTimer;
    protected float m_nearFireTimer = 999f;
    protected bool m_underRoof;
    protected bool m_sleeping;
    protected bool m_attached;
    protected bool m_attachedToBed;
    protected Transform m_attachPoint;
    protected Vector3 m_detachOffset;
    protected string m_emoteState = "";
    protected bool m_inDodge;
    protected float m_dodgeTimer;
    protected bool m_teleporting;
    protected bool m_intro;
    protected bool m_pvp;
    protected bool m_ghostMode;
    protected bool m_debugFly;
    protected float m_noiseRange;
    protected GameObject m_hovering;
    protected long m_playerID;
    protected string m_playerName = "";
    protected readonly HashSet<string> m_uniqueKeys = new HashSet<string>();
    protected int m_selectedPiece;
    protected bool m_attackPressed;
    protected Vector3 m_placementPoint;

    // ---- life ----

    protected override void SetupCharacter()
    {
        base.SetupCharacter();
        m_skills = GetComponent<Skills>();
        s_players.Add(this);
        m_maxStamina = m_stamina = m_baseStamina;
        m_maxEitr = m_eitr = m_baseEitr;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Persistent = false;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;

    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, m_playerName) : m_playerName;

    public override bool IsPlayer() => true;

    public override bool IsDead() => m_dead || m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead, false);

    /// <summary>The player dies: food and some skill are lost; the body stays where it fell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_deathEffects?.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        // Valheim's Player also moves the inventory into a tombstone here and asks the game for a
        // respawn; this stub does neither, so the items stay carried and the player stays dead.
        ClearFood();
        m_seman.RemoveAllStatusEffects(true);
        // Skills are lowered on every death here; Valheim skips the loss when the previous death
        // was too recent.
        if (m_skills != null) m_skills.OnDeath();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    private void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        float dt = Time.deltaTime;
        bool takeInput = TakeInput();
        UpdateHover();
        UpdatePlacement(takeInput, dt);
        m_attackPressed = false;
    }

    /// <summary>Whether the game lets the player's keys through (no menu, console or inventory open).</summary>
    private bool TakeInput()
        => !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !InCutscene() && !IsTeleporting();

    /// <summary>The stats, food and environment of each physics tick.</summary>
    protected override void UpdateCharacter(float dt)
    {
        base.UpdateCharacter(dt);
        UpdateStats(dt);
        UpdateEnvStatusEffects(dt);
        UpdateDodge(dt);
        UpdateAttach();
        m_noiseRange = Mathf.Max(0f, m_noiseRange - dt * 4f);
    }

    // ---- controls ----

    /// <summary>
    /// What the controller hands over each frame: movement relative to the view (x to the right,
    /// z forward) and the action keys. The movement is turned into a world direction by where the
    /// player looks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead() || InCutscene() || IsTeleporting()) return;
        if (IsAttached() && (movedir.sqrMagnitude > 0.01f || jump) && !IsSleeping()) AttachStop();
        if (InEmote() && (movedir.sqrMagnitude > 0.01f || attack || jump || dodge)) StopEmote();
        if (crouch) SetCrouch(!m_crouchToggled);
        Vector3 view = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        Vector3 move = view.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(view.normalized) * movedir : movedir;
        SetMoveDir(IsAttached() ? Vector3.zero : move);
        SetRun(run && !m_crouchToggled);
        m_blocking = blockHold;
        m_attackPressed = attack;
        if (dodge && movedir.sqrMagnitude > 0.01f) Dodge(move);
        else if (jump) Jump();
        if (InPlaceMode()) return;
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    private void SetCrouch(bool crouch)
    {
        m_crouchToggled = crouch;
        m_zanim?.SetBool("crouching", crouch);
    }

    public override bool IsCrouching() => m_crouchToggled;

    /// <summary>
    /// Only encumbrance counts here; Valheim's Player also scales run speed by the Run skill and
    /// the equipment movement modifier.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetRunSpeedFactor()
    {
        float factor = 1f;
        if (IsEncumbered()) factor *= 0.5f;
        return factor;
    }

    protected override float JumpStamina() => m_jumpStaminaUsage;

    /// <summary>A quick roll in a direction, for stamina; hits that can be dodged miss during it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dodge(Vector3 dodgeDir)
    {
        if (m_inDodge || !IsOnGround() || InAttack() || !HaveStamina(m_dodgeStaminaUsage)) return;
        UseStamina(m_dodgeStaminaUsage);
        m_inDodge = true;
        m_dodgeTimer = 0.6f;
        SetLookDir(dodgeDir);
        if (m_body != null) m_body.linearVelocity = dodgeDir.normalized * m_runSpeed * 1.2f + Vector3.up * m_body.linearVelocity.y;
        m_zanim?.SetTrigger("dodge");
    }

    private void UpdateDodge(float dt)
    {
        if (!m_inDodge) return;
        m_dodgeTimer -= dt;
        if (m_dodgeTimer <= 0f) m_inDodge = false;
    }

    public override bool InDodge() => m_inDodge;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool InAttack() => base.InAttack();

    public override bool IsTeleporting() => m_teleporting;
    public override bool InGhostMode() => m_ghostMode;
    public override bool InDebugFlyMode() => m_debugFly;
    public bool InIntro() => m_intro;
    /// <summary>
    /// Always false in this stub; Valheim's Player reports a cutscene from its animator state, the
    /// intro and sleeping, so TakeInput and SetControls are never blocked by it here.
    /// </summary>
    public bool InCutscene() => false;
    /// <summary>
    /// Always false here; Valheim's Player reads it from the animator's minor-action state.
    /// </summary>
    public bool InMinorAction() => false;
    public bool IsPVPEnabled() => m_pvp;
    /// <summary>
    /// Compares against the base limit only; Valheim's Player adds status-effect bonuses to the
    /// carry limit.
    /// </summary>
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;
    public bool InInterior() => transform.position.y > 3000f;
    public bool InShelter() => m_underRoof;
    public Heightmap.Biome GetCurrentBiome() => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position.x, transform.position.z) : Heightmap.Biome.Meadows;

    public void AddNoise(float range) => m_noiseRange = Mathf.Max(m_noiseRange, range);
    public float GetNoiseRange() => m_noiseRange;

    // ---- emotes ----

    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (!Enum.TryParse(emote, true, out Emotes _) || InAttack() || IsAttached() || IsDead()) return false;
        m_emoteState = emote.ToLowerInvariant();
        m_zanim?.SetTrigger("emote_" + m_emoteState);
        return true;
    }

    private void StopEmote()
    {
        if (m_emoteState == "") return;
        m_emoteState = "";
        m_zanim?.SetTrigger("emote_stop");
    }

    public bool InEmote() => m_emoteState != "";

    // ---- attach, beds and sleep ----

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset)
    {
        if (m_attached) return;
        m_attached = true;
        m_attachedToBed = isBed;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        if (hideWeapons) HideHandItems();
        if (isBed && m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inBed, true);
        m_zanim?.SetBool(attachAnimation, true);
        UpdateAttach();
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        if (m_attachedToBed && m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inBed, false);
        if (IsSleeping()) SetSleeping(false);
        m_attached = false;
        m_attachedToBed = false;
        m_attachPoint = null;
        ShowHandItems();
    }

    private void UpdateAttach()
    {
        if (!m_attached) return;
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
    }

    public override bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    public bool InBed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inBed, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep)
    {
        if (m_sleeping == sleep) return;
        m_sleeping = sleep;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_sleeping, sleep);
        if (!sleep)
        {
            m_wakeupTime = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            Message(MessageHud.MessageType.Center, "$msg_goodmorning");
            m_seman.AddStatusEffect(SEMan.s_statusEffectRested, true);
        }
    }

    public bool IsSleeping() => m_sleeping;

    // ---- interaction and building ----

    private void UpdateHover()
    {
        m_hovering = null;
        Vector3 eye = GetEyePoint();
        if (Physics.Raycast(eye, m_lookDir, out RaycastHit hit, m_maxInteractDistance) && hit.collider != null
            && hit.collider.attachedRigidbody != m_body)
            m_hovering = hit.collider.gameObject;
    }

    public GameObject GetHoverObject() => m_hovering;

    /// <summary>Uses the thing the player looks at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack() || IsDead()) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable != null) interactable.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => GetPlayerName();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTargeted(bool sneak, bool alerted)
    {
        if (alerted) m_lastCombatTimer = 0f;
    }

    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;

    private Piece GetSelectedPiece()
    {
        PieceTable table = InPlaceMode() ? m_rightItem.m_shared.m_buildPieces : null;
        if (table == null || table.m_pieces.Count == 0) return null;
        GameObject prefab = table.m_pieces[Mathf.Clamp(m_selectedPiece, 0, table.m_pieces.Count - 1)];
        return prefab != null ? prefab.GetComponent<Piece>() : null;
    }

    /// <summary>In place mode, an attack press builds the selected piece in front of the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) return;
        Vector3 forward = new Vector3(m_lookDir.x, 0f, m_lookDir.z).normalized;
        m_placementPoint = transform.position + forward * 2f;
        m_placementPoint.y = GroundHeight(m_placementPoint);
        if (takeInput && m_attackPressed) PlacePiece(GetSelectedPiece());
    }

    /// <summary>
    /// Only the inventory counts are checked here; Valheim's Player also needs the piece's crafting
    /// station in range and a valid placement before it builds.
    /// </summary>
    private bool PlacePiece(Piece piece)
    {
        if (piece == null) return false;
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (requirement.m_resItem != null && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
            {
                Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return false;
            }
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (requirement.m_resItem != null) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
        Quaternion rotation = Quaternion.LookRotation(new Vector3(-m_lookDir.x, 0f, -m_lookDir.z).normalized);
        GameObject placed = Instantiate(piece.gameObject, m_placementPoint, rotation);
        placed.GetComponent<Piece>()?.SetCreator(GetPlayerID());
        piece.m_placeEffect?.Create(m_placementPoint, rotation, null);
        return true;
    }

    // ---- messages and keys ----

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (this != m_localPlayer) return;
        // With no MessageHud this stub prints the localized text to standard output; Valheim's
        // Player only shows it on the hud.
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else System.Console.Out.WriteLine("[" + type + "] " + (Localization.instance != null ? Localization.instance.Localize(msg) : msg));
    }

    public void AddUniqueKey(string name) => m_uniqueKeys.Add(name);
    public bool HaveUniqueKey(string name) => m_uniqueKeys.Contains(name);

    // ---- skills ----

    public Skills GetSkills() => m_skills;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills?.RaiseSkill(skill, value);
    public override float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public float GetRandomSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetRandomSkillFactor(skill) : 0.5f;

    // ---- stamina and eitr ----

    public override bool HaveStamina(float amount = 0f) => m_stamina > amount || amount <= 0f && m_stamina > 0f;

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public override bool HaveEitr(float amount = 0f) => m_eitr > amount;

    public override void UseEitr(float eitr)
    {
        if (eitr <= 0f) return;
        m_eitr = Mathf.Max(0f, m_eitr - eitr);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    public void AddEitr(float eitr) => m_eitr = Mathf.Clamp(m_eitr + eitr, 0f, m_maxEitr);

    /// <summary>
    /// Fixed at zero here; Valheim's Player sums the attack stamina modifiers of the equipped
    /// items.
    /// </summary>
    public float GetEquipmentAttackStaminaModifier() => 0f;

    /// <summary>Food, then stamina and eitr regeneration, then the food's health regeneration.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStats(float dt)
    {
        if (InIntro() || IsTeleporting()) return;
        UpdateFood(dt, false);
        bool running = m_run && m_moveDir.sqrMagnitude > 0.01f && IsOnGround() && !IsSwimming();
        if (running) UseStamina(m_runStaminaDrain * dt);
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
        {
            float multiplier = 1f;
            m_seman.ModifyStaminaRegen(ref multiplier);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * multiplier * dt);
        }
        m_eitrRegenTimer -= dt;
        if (m_eitrRegenTimer <= 0f && m_eitr < m_maxEitr)
        {
            float multiplier = 1f;
            m_seman.ModifyEitrRegen(ref multiplier);
            float emptiness = 2f - Mathf.Clamp01(m_eitr / m_maxEitr);
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eiterRegen * emptiness * multiplier * dt);
        }
    }

    // ---- food ----

    public List<Food> GetFoods() => m_foods;

    /// <summary>Burns the food timers (unless forced) and sets maximum health, stamina and eitr from the foods.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (!forceUpdate)
        {
            foreach (Food food in m_foods.ToArray())
            {
                food.m_time -= dt * Game.m_foodRate;
                if (food.m_time > 0f) continue;
                m_foods.Remove(food);
                Message(MessageHud.MessageType.Center, "$msg_food_done");
            }
            m_foodRegenTimer += dt;
            if (m_foodRegenTimer >= 10f)
            {
                m_foodRegenTimer = 0f;
                float regen = 0f;
                foreach (Food food in m_foods) regen += food.m_item.m_shared.m_foodRegen;
                float multiplier = 1f;
                m_seman.ModifyHealthRegen(ref multiplier);
                if (regen > 0f) Heal(regen * multiplier, true);
            }
        }
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        m_foodUpdateTimer = 0f;
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_stamina = Mathf.Min(m_stamina, stamina);
        m_maxEitr = eitr;
        m_eitr = Mathf.Min(m_eitr, eitr);
    }

    /// <summary>The base values plus what every food gives.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = m_baseEitr;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    /// <summary>Whether a food fits: a free slot, or the same food burnt down to half.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanEat(ItemDrop.ItemData item, bool showMessages = false, bool otherFood = false)
    {
        if (item == null) return false;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (!otherFood && shared.m_food <= 0f && shared.m_foodStamina <= 0f && shared.m_foodEitr <= 0f) return false;
        foreach (Food food in m_foods)
            if (food.m_item != null && food.m_item.m_shared.m_name == shared.m_name)
            {
                if (food.CanEatAgain()) return true;
                if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore");
                return false;
            }
        if (m_foods.Count < MaxFoods) return true;
        foreach (Food food in m_foods)
            if (food.CanEatAgain()) return true;
        if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull");
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, true)) return false;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : shared.m_name;
        Food entry = m_foods.Find(f => f.m_item != null && f.m_item.m_shared.m_name == shared.m_name);
        if (entry == null)
        {
            if (m_foods.Count >= MaxFoods)
            {
                Food oldest = null;
                foreach (Food food in m_foods)
                    if (food.CanEatAgain() && (oldest == null || food.m_time < oldest.m_time)) oldest = food;
                m_foods.Remove(oldest);
            }
            entry = new Food();
            m_foods.Add(entry);
        }
        entry.m_name = name;
        entry.m_item = item;
        entry.m_time = shared.m_foodBurnTime;
        entry.m_health = shared.m_food;
        entry.m_stamina = shared.m_foodStamina;
        entry.m_eitr = shared.m_foodEitr;
        UpdateFood(0f, true);
        Message(MessageHud.MessageType.Center, "$msg_ate " + shared.m_name);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearFood()
    {
        m_foods.Clear();
        UpdateFood(0f, true);
    }

    /// <summary>Whether the item can be eaten or drunk now (food fits, its status effect is not already running).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        bool food = shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;
        if (food && !CanEat(item, true)) return false;
        StatusEffect effect = shared.m_consumeStatusEffect;
        if (effect != null && m_seman.HaveStatusEffect(effect.NameHash()))
        {
            Message(MessageHud.MessageType.Center, "$msg_cantconsume");
            return false;
        }
        return true;
    }

    /// <summary>Eats or drinks one of the item: its food, its status effect, and one less in the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (inventory == null) inventory = m_inventory;
        if (!CanConsumeItem(item, checkWorldLevel)) return false;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true);
        if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f) EatFood(item);
        inventory.RemoveOneItem(item);
        m_consumeItemEffects?.Create(transform.position, Quaternion.identity, null);
        m_zanim?.SetTrigger("eat");
        return true;
    }

    // ---- armor ----

    /// <summary>What the worn armor gives plus the status effects' armor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetBodyArmor()
    {
        float armor = 0f;
        // Adds each piece's base m_armor only; Valheim's Player uses each item's armor value
        // scaled by its quality.
        foreach (ItemDrop.ItemData worn in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (worn != null) armor += worn.m_shared.m_armor;
        m_seman.ApplyArmorMods(ref armor);
        return armor;
    }

    /// <summary>Worn armor's resistances; the stand-in's items carry none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }

    /// <summary>A hit wears one random piece of worn armor that uses durability.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DamageArmorDurability(HitData hit)
    {
        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null && item.m_shared.m_useDurability) worn.Add(item);
        if (worn.Count == 0) return;
        ItemDrop.ItemData piece = worn[UnityEngine.Random.Range(0, worn.Count)];
        piece.m_durability = Mathf.Max(0f, piece.m_durability - hit.GetTotalDamage() * Game.m_durabilityRate);
    }

    // ---- environment ----

    /// <summary>
    /// Cold, freezing and wet from the weather, burning from fire, resting under a roof near a
    /// fire, and rested after resting a while.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt)
    {
        m_nearFireTimer += dt;
        if (EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 1f) != null) m_nearFireTimer = 0f;
        // A single upward ray decides shelter here; Valheim's Player measures cover with many rays
        // and needs most of them blocked as well as a roof.
        m_underRoof = Physics.Raycast(GetHeadPoint(), Vector3.up, out RaycastHit _, 30f);
        bool nearFire = m_nearFireTimer < 0.25f;
        bool inShelter = m_underRoof;
        bool freezing = EnvMan.IsFreezing() && !nearFire;
        bool cold = EnvMan.IsCold() && !nearFire && !freezing;
        bool wet = EnvMan.IsWet() && !inShelter || InWater();
        SetEnvEffect(SEMan.s_statusEffectFreezing, freezing);
        SetEnvEffect(SEMan.s_statusEffectCold, cold || freezing && inShelter);
        if (wet) m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
        if (EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, 0f) != null)
            m_seman.AddStatusEffect(SEMan.s_statusEffectBurning, true);
        bool resting = inShelter & nearFire;
        if (resting && m_seman.GetStatusEffect(SEMan.s_statusEffectResting) is StatusEffect restingEffect && restingEffect.m_time >= RestingTime)
        {
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectResting, true);
            m_seman.AddStatusEffect(SEMan.s_statusEffectRested, true);
        }
        SetEnvEffect(SEMan.s_statusEffectResting, resting && !m_seman.HaveStatusEffect(SEMan.s_statusEffectRested));
    }

    private void SetEnvEffect(int nameHash, bool active)
    {
        if (active && !m_seman.HaveStatusEffect(nameHash)) m_seman.AddStatusEffect(nameHash);
        else if (!active && m_seman.HaveStatusEffect(nameHash)) m_seman.RemoveStatusEffect(nameHash, true);
    }

    // ---- save data ----

    /// <summary>Writes the player: health, stamina and eitr, foods, skills, inventory, unique keys and custom data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_stamina);
        pkg.Write(m_eitr);
        pkg.Write(m_foods.Count);
        foreach (Food food in m_foods)
        {
            pkg.Write(food.m_name);
            pkg.Write(food.m_time);
        }
        ZPackage skills = new ZPackage();
        m_skills?.Save(skills);
        pkg.Write(skills);
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData item in items) item.Save(pkg);
        pkg.Write(m_uniqueKeys.Count);
        foreach (string key in m_uniqueKeys) pkg.Write(key);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        float maxHealth = pkg.ReadSingle();
        float health = pkg.ReadSingle();
        m_stamina = pkg.ReadSingle();
        m_eitr = pkg.ReadSingle();
        m_foods.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            string name = pkg.ReadString();
            float time = pkg.ReadSingle();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            m_foods.Add(new Food { m_name = name, m_item = drop.m_itemData, m_time = time,
                m_health = shared.m_food, m_stamina = shared.m_foodStamina, m_eitr = shared.m_foodEitr });
        }
        m_skills?.Load(pkg.ReadPackage());
        UnequipAllItems();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems())) m_inventory.RemoveItem(item);
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            int prefabHash = ItemDrop.ItemData.Load(pkg, item, Version.Item.Current);
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
            if (prefab == null) continue;
            bool equipped = item.m_equipped;
            item.m_equipped = false;
            item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            item.m_dropPrefab = prefab;
            if (m_inventory.AddItem(item) && equipped) EquipItem(item, false);
        }
        m_uniqueKeys.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_uniqueKeys.Add(pkg.ReadString());
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
        UpdateFood(0f, true);
        SetMaxHealth(maxHealth);
        SetHealth(health);
    }
}

/// <summary>The emotes a player can play.</summary>
public enum Emotes
{
    Wave, [Emote(OneShot = false)] Sit, Challenge, Cheer, NoNoNo, ThumbsUp, Point, BlowKiss, Bow, Cower,
    [Emote(OneShot = false)] Cry, [Emote(OneShot = false)] Despair, Flex, ComeHere, [Emote(OneShot = false)] Headbang,
    [Emote(OneShot = false)] Kneel, Laugh, Roar, Shrug, [Emote(OneShot = false)] Dance, [Emote(OneShot = false)] Relax,
    Toast, [Emote(OneShot = false)] Rest
}

/// <summary>Marks an emote that loops until stopped (OneShot false).</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed partial class Emote : Attribute
{
    public bool OneShot = true;
}
