// Stand-in for the game's own player, creature and status-effect prefabs that the plug-in names (plain objects under an inactive root).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the player, a set of creatures and the vanilla status effects as plain GameObjects under
/// an inactive root that survives scene loads, and registers them in the given ZNetScene and
/// ObjectDB. It has to run after the item prefabs are registered: drops, effects and the serpent's
/// taunt are looked up by name in scene.m_prefabs, and any name not found there is silently left
/// out. Each model is small boxes over a generated skeleton, and its Animator gets no animation
/// controller, unlike the game's characters, whose prefabs carry real meshes and animation
/// controllers.
/// </summary>
public static class VanillaCreatures
{
    private static Transform s_root;
    private static ObjectDB s_db;
    private static ZNetScene s_scene;

    private static readonly string[] s_leftArm = { "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand" };
    private static readonly string[] s_rightArm = { "RightShoulder", "RightArm", "RightForeArm", "RightHand" };
    private static readonly string[] s_fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };

    /// <summary>Creatures whose model has more than a root bone: the serpent's body, tail, neck, head and jaw.</summary>
    private static readonly Dictionary<string, (string bone, string parent, Vector3 position)[]> s_skeletons =
        new Dictionary<string, (string, string, Vector3)[]>
        {
            ["Serpent"] = new[]
            {
                ("Body", "Root", Vector3.zero), ("Tail3", "Body", new Vector3(0f, 0f, -2f)), ("Tail4", "Tail3", new Vector3(0f, 0f, -2f)),
                ("Tail2", "Body", new Vector3(0f, 0.5f, 1.5f)), ("Tail1", "Tail2", new Vector3(0f, 0.5f, 1.2f)),
                ("Head", "Tail1", new Vector3(0f, 0.3f, 1f)), ("Bone.004", "Head", new Vector3(0f, -0.2f, 0.4f)),
            },
        };

    /// <summary>
    /// Builds the player, the creatures and the vanilla status effects under an inactive root and
    /// registers them: prefabs into scene.m_prefabs, attack items into db.m_items, status effects
    /// into db.m_StatusEffects.
    /// </summary>
    public static void Create(ObjectDB db, ZNetScene scene)
    {
        s_db = db;
        s_scene = scene;
        var root = new GameObject("Vanilla creature prefabs");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        s_root = root.transform;

        CreateStatusEffects();
        CreatePlayer();
        CreateCreatures();
        db.UpdateRegisters();
    }

    // ---- status effects ----

    private static void CreateStatusEffects()
    {
        StatusEffect poison = Effect<StatusEffect>("Poison", "$se_poison_name", 10f);
        poison.m_damagePerSecond.m_poison = 2f;
        SE_Frost frost = Effect<SE_Frost>("Frost", "$se_frost_name", 5f);
        frost.m_minSpeedFactor = 0.4f;
        frost.m_damagePerSecond.m_frost = 1f;
        StatusEffect burning = Effect<StatusEffect>("Burning", "$se_burning_name", 5f);
        burning.m_damagePerSecond.m_fire = 2f;
        SE_Stats wet = Effect<SE_Stats>("Wet", "$se_wet_name", 120f);
        wet.m_staminaRegenMultiplier = 0.85f;
        wet.m_mods.m_fire = HitData.DamageModifier.Resistant;
        SE_Stats cold = Effect<SE_Stats>("Cold", "$se_cold_name", 0f);
        cold.m_staminaRegenMultiplier = 0.75f;
        cold.m_healthRegenMultiplier = 0.5f;
        SE_Stats freezing = Effect<SE_Stats>("Freezing", "$se_freezing_name", 0f);
        freezing.m_staminaRegenMultiplier = 0.5f;
        freezing.m_healthRegenMultiplier = 0f;
        freezing.m_damagePerSecond.m_frost = 1f;
        Effect<StatusEffect>("Resting", "$se_resting_name", 0f);
        SE_Rested rested = Effect<SE_Rested>("Rested", "$se_rested_name", 300f);
        rested.m_staminaRegenMultiplier = 1.5f;
        rested.m_eitrRegenMultiplier = 1.5f;
        rested.m_raiseSkill = Skills.SkillType.All;
        rested.m_raiseSkillModifier = 0f;
    }

    private static T Effect<T>(string name, string token, float ttl) where T : StatusEffect
    {
        T effect = ScriptableObject.CreateInstance<T>();
        effect.name = name;
        effect.m_name = token;
        effect.m_tooltip = token + "_tooltip";
        effect.m_ttl = ttl;
        s_db.m_StatusEffects.Add(effect);
        return effect;
    }

    // ---- the player ----

    private static void CreatePlayer()
    {
        ItemDrop unarmed = AttackItem("PlayerUnarmed", Skills.SkillType.Unarmed, 6f, 1.5f, 1f, "punch");
        unarmed.m_itemData.m_shared.m_attack.m_attackStamina = 10f;
        unarmed.m_itemData.m_shared.m_secondaryAttack = unarmed.m_itemData.m_shared.m_attack.Clone();
        unarmed.m_itemData.m_shared.m_secondaryAttack.m_attackAnimation = "kick";
        unarmed.m_itemData.m_shared.m_secondaryAttack.m_damageMultiplier = 1.5f;

        GameObject prefab = Body("Player", 0.4f, 1.85f);
        prefab.AddComponent<Skills>();
        Player player = prefab.AddComponent<Player>();
        player.m_name = "Human";
        player.m_faction = Character.Faction.Players;
        player.m_health = 25f;
        player.m_unarmedWeapon = unarmed;
        player.m_eye = Bone(prefab.transform, "EyePos", new Vector3(0f, 1.7f, 0.1f));
        player.m_deathEffects = Effects("vfx_player_hit");
        player.m_hitEffects = Effects("vfx_player_hit");
        player.m_consumeItemEffects = Effects("sfx_eat");
        prefab.AddComponent<PlayerController>();
        SkinnedMeshRenderer body = HumanVisual(prefab, "body");
        VisEquipment equipment = prefab.AddComponent<VisEquipment>();
        equipment.m_bodyModel = body;
        body.sharedMaterials[0].mainTexture = SkinTexture();
        equipment.m_playerComponent = player;
        equipment.m_rightHand = FindBone(body, "RightHand");
        equipment.m_leftHand = FindBone(body, "LeftHand");
        equipment.m_backRight = equipment.m_backLeft = FindBone(body, "Spine2");
        equipment.m_helmet = FindBone(body, "Head");
    }

    /// <summary>The body's skin atlas: plain skin with blue eyes in the atlas's eye region (0.45-0.51, 0.89-0.93).</summary>
    private static Texture2D SkinTexture()
    {
        var skin = new Texture2D(64, 64) { name = "body_skin" };
        var pixels = new Color[64 * 64];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(0.8f, 0.6f, 0.5f, 1f);
        for (int y = 57; y < 60; y++)
            for (int x = 29; x < 33; x++) pixels[y * 64 + x] = new Color(0.2f, 0.3f, 0.8f, 1f);
        skin.SetPixels(pixels);
        skin.Apply();
        return skin;
    }

    // ---- creatures ----

    private static void CreateCreatures()
    {
        Humanoid bat = Monster("Bat", Character.Faction.Demon, 5f, 0.3f, 0.6f, Pathfinding.AgentType.None,
            AttackItem("bat_melee", Skills.SkillType.Unarmed, 4f, 1f, 1f, "attack"));
        bat.m_flying = true;
        bat.GetComponent<Rigidbody>().useGravity = false;
        bat.m_name = "$enemy_bat";
        bat.GetComponent<MonsterAI>().m_alertedEffects = Effects("sfx_bat_alerted");
        Drops(bat, ("Ectoplasm", 0.2f));

        Humanoid serpent = Monster("Serpent", Character.Faction.SeaMonsters, 600f, 1.2f, 2f, Pathfinding.AgentType.Serpent,
            AttackItem("Serpent_attack", Skills.SkillType.Unarmed, 40f, 4f, 3f, "attack"), Find("Serpent_taunt")?.GetComponent<ItemDrop>());
        serpent.m_name = "$enemy_serpent";
        serpent.m_swimSpeed = 6f;
        serpent.m_deathEffects = Effects("sfx_serpent_death");
        serpent.GetComponent<MonsterAI>().m_alertedEffects = Effects("sfx_serpent_alerted");
        Drops(serpent, ("TrophySerpent", 0.33f), ("SerpentMeat", 1f));

        Humanoid ulv = Monster("Ulv", Character.Faction.MountainMonsters, 100f, 0.5f, 1.8f, Pathfinding.AgentType.Humanoid,
            AttackItem("Ulv_attack", Skills.SkillType.Unarmed, 30f, 2f, 1.5f, "attack"));
        ulv.m_name = "$enemy_ulv";
        Drops(ulv, ("TrophyUlv", 0.1f), ("WolfMeat", 0.5f));

        Humanoid neck = Monster("Neck", Character.Faction.ForestMonsters, 5f, 0.3f, 0.6f, Pathfinding.AgentType.Humanoid,
            AttackItem("Neck_BiteAttack", Skills.SkillType.Unarmed, 3f, 1f, 1.5f, "attack"));
        neck.m_name = "$enemy_neck";
        Drops(neck, ("NeckTail", 0.7f));

        Humanoid boar = Monster("Boar", Character.Faction.AnimalsVeg, 10f, 0.5f, 1f, Pathfinding.AgentType.Humanoid,
            AttackItem("boar_base_attack", Skills.SkillType.Unarmed, 5f, 1.5f, 2f, "attack"));
        boar.m_name = "$enemy_boar";
        Drops(boar, ("RawMeat", 1f));

        Humanoid bjorn = Monster("Bjorn", Character.Faction.ForestMonsters, 300f, 0.9f, 2.2f, Pathfinding.AgentType.TrollSize,
            AttackItem("bjorn_claw", Skills.SkillType.Unarmed, 45f, 2.5f, 2f, "attack"));
        bjorn.m_name = "$enemy_bjorn";
        Drops(bjorn, ("TrophyBjorn", 0.1f), ("BjornMeat", 1f));

        Humanoid brute = Monster("GoblinBrute", Character.Faction.PlainsMonsters, 800f, 0.8f, 2.8f, Pathfinding.AgentType.GoblinBruteSize,
            AttackItem("GoblinBrute_Attack", Skills.SkillType.Unarmed, 80f, 3f, 2.5f, "attack"));
        brute.m_name = "$enemy_goblinbrute";
        Drops(brute, ("TrophyGoblinBrute", 0.05f));

        Humanoid asksvin = Monster("Asksvin", Character.Faction.AnimalsVeg, 400f, 0.8f, 2f, Pathfinding.AgentType.HorseSize,
            AttackItem("asksvin_bite", Skills.SkillType.Unarmed, 60f, 2.5f, 2f, "attack"));
        asksvin.m_name = "$enemy_asksvin";
        Drops(asksvin, ("TrophyAsksvin", 0.1f), ("AsksvinMeat", 1f));

        Humanoid leech = Monster("Leech", Character.Faction.Undead, 60f, 0.4f, 0.6f, Pathfinding.AgentType.Fish,
            AttackItem("Leech_BiteAttack", Skills.SkillType.Unarmed, 20f, 1.5f, 2f, "attack"));
        leech.m_name = "$enemy_leech";
        leech.m_deathEffects = Effects("sfx_leech_death");
        Drops(leech, ("TrophyLeech", 0.1f), ("Bloodbag", 1f));

        Character hare = Animal("Hare", 5f, 0.3f, 0.5f);
        hare.m_name = "$enemy_hare";
        Drops(hare, ("HareMeat", 1f));

        Character moose = Animal("Moose", 300f, 1f, 2.5f);
        moose.m_name = "$enemy_moose";
        Drops(moose, ("TrophyMoose", 0.1f));
    }

    private static Humanoid Monster(string name, Character.Faction faction, float health, float radius, float height,
        Pathfinding.AgentType agent, params ItemDrop[] items)
    {
        GameObject prefab = Body(name, radius, height);
        Humanoid humanoid = prefab.AddComponent<Humanoid>();
        humanoid.m_faction = faction;
        humanoid.m_health = health;
        var defaults = new List<GameObject>();
        foreach (ItemDrop item in items) if (item != null) defaults.Add(item.gameObject);
        humanoid.m_defaultItems = defaults.ToArray();
        humanoid.m_deathEffects = Effects("vfx_BloodHit");
        humanoid.m_hitEffects = Effects("vfx_BloodHit");
        MonsterAI ai = prefab.AddComponent<MonsterAI>();
        ai.m_pathAgentType = agent;
        prefab.AddComponent<CharacterDrop>();
        CreatureVisual(prefab, name, height, s_skeletons.TryGetValue(name, out var skeleton) ? skeleton : new (string, string, Vector3)[0]);
        return humanoid;
    }

    private static Character Animal(string name, float health, float radius, float height)
    {
        GameObject prefab = Body(name, radius, height);
        Character character = prefab.AddComponent<Character>();
        character.m_faction = Character.Faction.AnimalsVeg;
        character.m_health = health;
        character.m_deathEffects = Effects("vfx_BloodHit");
        prefab.AddComponent<AnimalAI>();
        prefab.AddComponent<CharacterDrop>();
        CreatureVisual(prefab, name, height);
        return character;
    }

    private static void Drops(Character character, params (string item, float chance)[] drops)
    {
        CharacterDrop drop = character.GetComponent<CharacterDrop>();
        foreach ((string item, float chance) in drops)
        {
            GameObject prefab = Find(item);
            if (prefab != null) drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = prefab, m_chance = chance });
        }
    }

    /// <summary>A creature's weapon: a plain item whose attack the creature uses.</summary>
    private static ItemDrop AttackItem(string name, Skills.SkillType skill, float damage, float range, float interval, string animation)
    {
        GameObject prefab = Prefab(name);
        prefab.AddComponent<ZNetView>();
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = name;
        shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        shared.m_skillType = skill;
        shared.m_damages.m_blunt = damage;
        shared.m_attackForce = 20f;
        shared.m_aiAttackRange = range;
        shared.m_aiAttackInterval = interval;
        shared.m_attack.m_attackType = Attack.AttackType.Horizontal;
        shared.m_attack.m_attackAnimation = animation;
        shared.m_attack.m_attackRange = range;
        shared.m_attack.m_attackStamina = 0f;
        s_db.m_items.Add(prefab);
        return drop;
    }

    // ---- bodies and models ----

    /// <summary>
    /// A character's root on the "character" layer: ZNetView first (the others read its ZDO when
    /// they wake), body and collider, animation sync.
    /// </summary>
    private static GameObject Body(string name, float radius, float height)
    {
        GameObject prefab = Prefab(name);
        prefab.layer = LayerMask.NameToLayer("character");
        ZNetView view = prefab.AddComponent<ZNetView>();
        view.m_persistent = true;
        Rigidbody body = prefab.AddComponent<Rigidbody>();
        body.useGravity = true;
        CapsuleCollider capsule = prefab.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.center = new Vector3(0f, height / 2f, 0f);
        prefab.AddComponent<ZSyncAnimation>();
        return prefab;
    }

    /// <summary>The player's model: a humanoid skeleton, an animator that knows its bones, and a skinned body.</summary>
    private static SkinnedMeshRenderer HumanVisual(GameObject prefab, string meshName)
    {
        Transform visual = Bone(prefab.transform, "Visual", Vector3.zero);
        Transform armature = Bone(visual, "Armature", Vector3.zero);
        Transform hips = Bone(armature, "Hips", new Vector3(0f, 1f, 0f));
        Transform spine = Bone(hips, "Spine", new Vector3(0f, 0.1f, 0f));
        Transform spine1 = Bone(spine, "Spine1", new Vector3(0f, 0.15f, 0f));
        Transform spine2 = Bone(spine1, "Spine2", new Vector3(0f, 0.15f, 0f));
        Transform neck = Bone(spine2, "Neck", new Vector3(0f, 0.15f, 0f));
        Transform head = Bone(neck, "Head", new Vector3(0f, 0.1f, 0f));
        Transform leftHand = Arm(spine2, s_leftArm, -1f);
        Transform rightHand = Arm(spine2, s_rightArm, 1f);
        Leg(hips, "Left", -1f);
        Leg(hips, "Right", 1f);

        Animator animator = visual.gameObject.AddComponent<Animator>();
        animator.isHuman = true;
        animator.SetBoneTransform(HumanBodyBones.Hips, hips);
        animator.SetBoneTransform(HumanBodyBones.Spine, spine);
        animator.SetBoneTransform(HumanBodyBones.Chest, spine1);
        animator.SetBoneTransform(HumanBodyBones.UpperChest, spine2);
        animator.SetBoneTransform(HumanBodyBones.Neck, neck);
        animator.SetBoneTransform(HumanBodyBones.Head, head);
        MapSide(animator, hips, leftHand, "Left");
        MapSide(animator, hips, rightHand, "Right");
        visual.gameObject.AddComponent<CharacterAnimEvent>();

        var bones = new List<Transform>(hips.GetComponentsInChildren<Transform>(true));
        var renderer = new GameObject(meshName).AddComponent<SkinnedMeshRenderer>();
        renderer.transform.SetParent(visual, false);
        renderer.sharedMesh = BodyMesh(meshName, bones, renderer.transform, 0.1f);
        renderer.sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = meshName } };
        renderer.bones = bones.ToArray();
        renderer.rootBone = hips;
        return renderer;
    }

    private static Transform Arm(Transform spine2, string[] names, float sign)
    {
        Transform shoulder = Bone(spine2, names[0], new Vector3(0.08f * sign, 0.1f, 0f));
        Transform arm = Bone(shoulder, names[1], new Vector3(0.1f * sign, 0f, 0f));
        Transform forearm = Bone(arm, names[2], new Vector3(0.28f * sign, 0f, 0f));
        Transform hand = Bone(forearm, names[3], new Vector3(0.25f * sign, 0f, 0f));
        foreach (string finger in s_fingers)
        {
            Transform joint = hand;
            for (int i = 1; i <= 3; i++)
                joint = Bone(joint, names[3] + finger + i, new Vector3(0.03f * sign, 0f, 0f));
        }
        return hand;
    }

    private static void Leg(Transform hips, string side, float sign)
    {
        Transform upLeg = Bone(hips, side + "UpLeg", new Vector3(0.1f * sign, -0.05f, 0f));
        Transform leg = Bone(upLeg, side + "Leg", new Vector3(0f, -0.45f, 0f));
        Transform foot = Bone(leg, side + "Foot", new Vector3(0f, -0.45f, 0f));
        Bone(foot, side + "ToeBase", new Vector3(0f, -0.05f, 0.12f));
    }

    /// <summary>Tells the animator which bones are one side's arm, hand, fingers and leg.</summary>
    private static void MapSide(Animator animator, Transform hips, Transform hand, string side)
    {
        bool left = side == "Left";
        Transform shoulder = hand.parent.parent.parent;
        animator.SetBoneTransform(left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder, shoulder);
        animator.SetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm, hand.parent.parent);
        animator.SetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm, hand.parent);
        animator.SetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand, hand);
        Transform upLeg = hips.Find(side + "UpLeg");
        animator.SetBoneTransform(left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg, upLeg);
        animator.SetBoneTransform(left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg, upLeg.GetChild(0));
        animator.SetBoneTransform(left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot, upLeg.GetChild(0).GetChild(0));
        HumanBodyBones[] fingerBones = left
            ? new[] { HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftMiddleProximal,
                HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftLittleProximal }
            : new[] { HumanBodyBones.RightThumbProximal, HumanBodyBones.RightIndexProximal, HumanBodyBones.RightMiddleProximal,
                HumanBodyBones.RightRingProximal, HumanBodyBones.RightLittleProximal };
        for (int f = 0; f < s_fingers.Length; f++)
        {
            Transform joint = hand.Find(hand.name + s_fingers[f] + "1");
            // Proximal, intermediate and distal follow each other in the enum.
            for (int i = 0; i < 3 && joint != null; i++, joint = joint.childCount > 0 ? joint.GetChild(0) : null)
                animator.SetBoneTransform(fingerBones[f] + i, joint);
        }
    }

    /// <summary>
    /// A creature's model: a Visual child with an animator and a skinned mesh named after the
    /// creature over its bones (a single root bone unless a skeleton of name, parent, position is given).
    /// </summary>
    private static void CreatureVisual(GameObject prefab, string name, float height, params (string bone, string parent, Vector3 position)[] skeleton)
    {
        Transform visual = Bone(prefab.transform, "Visual", Vector3.zero);
        Transform rootBone = Bone(visual, "Root", new Vector3(0f, height / 2f, 0f));
        var bones = new List<Transform> { rootBone };
        foreach ((string bone, string parent, Vector3 position) in skeleton)
            bones.Add(Bone(bones.Find(b => b.name == parent) ?? rootBone, bone, position));
        visual.gameObject.AddComponent<Animator>();
        visual.gameObject.AddComponent<CharacterAnimEvent>();
        var renderer = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
        renderer.transform.SetParent(visual, false);
        renderer.sharedMesh = BodyMesh(name, bones, renderer.transform, Mathf.Max(0.1f, height / (bones.Count + 1)));
        renderer.sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = name } };
        renderer.bones = bones.ToArray();
        renderer.rootBone = rootBone;
    }

    /// <summary>A small box around each bone, skinned fully to that bone, with the bones' bind poses.</summary>
    private static Mesh BodyMesh(string name, List<Transform> bones, Transform rendererTransform, float size)
    {
        var vertices = new Vector3[bones.Count * 8];
        var weights = new BoneWeight[bones.Count * 8];
        var triangles = new List<int>();
        int[] box = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        var bindposes = new Matrix4x4[bones.Count];
        for (int b = 0; b < bones.Count; b++)
        {
            Vector3 center = rendererTransform.InverseTransformPoint(bones[b].position);
            for (int i = 0; i < 8; i++)
            {
                vertices[b * 8 + i] = center + new Vector3((i & 1) == 0 ? -size : size, (i & 2) == 0 ? -size : size, (i & 4) == 0 ? -size : size) * 0.5f;
                weights[b * 8 + i] = new BoneWeight { boneIndex0 = b, weight0 = 1f };
            }
            foreach (int corner in box) triangles.Add(b * 8 + corner);
            bindposes[b] = bones[b].worldToLocalMatrix * rendererTransform.localToWorldMatrix;
        }
        var mesh = new Mesh { name = name, vertices = vertices, triangles = triangles.ToArray(), boneWeights = weights, bindposes = bindposes };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Transform FindBone(SkinnedMeshRenderer body, string name)
        => System.Array.Find(body.bones, bone => bone.name == name);

    // ---- helpers ----

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root, false);
        s_scene.m_prefabs.Add(go);
        return go;
    }

    private static Transform Bone(Transform parent, string name, Vector3 localPosition)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = localPosition;
        return bone;
    }

    private static GameObject Find(string name) => s_scene.m_prefabs.Find(prefab => prefab != null && prefab.name == name);

    private static EffectList Effects(params string[] names)
    {
        var effects = new List<EffectList.EffectData>();
        foreach (string name in names)
        {
            GameObject prefab = Find(name);
            if (prefab != null) effects.Add(new EffectList.EffectData { m_prefab = prefab });
        }
        return new EffectList { m_effectPrefabs = effects.ToArray() };
    }
}
