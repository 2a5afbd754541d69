// Stand-in for the game's own item, piece and effect prefabs that the plug-in names (plain objects under an inactive root).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds plain item, piece, piece-table and effect prefabs under an inactive root that survives
/// scene loads, and registers them in the given ZNetScene and ObjectDB. Effects are built first and
/// items before pieces, because BuildPiece looks up "Stone" or "Wood" by name, and this Find has no
/// null guard. Every item and piece model is the same shared small box, and its materials are blank
/// 4×4 textures named after the game's textures rather than the game's real meshes and textures.
/// </summary>
public static class VanillaItems
{
    private static Transform s_root;
    private static ObjectDB s_db;
    private static ZNetScene s_scene;
    private static Mesh s_cube;

    /// <summary>
    /// Builds the vanilla items, pieces, piece tables and effects under an inactive root and
    /// registers them: items into db.m_items, every prefab into scene.m_prefabs.
    /// </summary>
    public static void Create(ObjectDB db, ZNetScene scene)
    {
        s_db = db;
        s_scene = scene;
        var root = new GameObject("Vanilla item prefabs");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        s_root = root.transform;

        CreateEffects();
        CreateItems();
        CreatePieces();
        db.UpdateRegisters();
    }

    private static void CreateEffects()
    {
        foreach (string name in new[]
        {
            "sfx_leech_attack", "sfx_leech_death", "sfx_ghost_death", "sfx_raven_poof", "sfx_raven_flap", "sfx_bat_alerted",
            "sfx_bat_idle", "sfx_thunder", "sfx_serpent_alerted", "sfx_serpent_idle", "sfx_serpent_taunt", "sfx_serpent_death",
            "sfx_skull_summon_skeleton", "sfx_weapons_blood_impact", "sfx_unarmed_hit", "sfx_sword_swing",
            "sfx_greydwarf_shaman_heal", "sfx_perfectblock", "sfx_staffthunderblood_thunder", "sfx_fader_firebreath_out",
            "sfx_dragon_coldbreath_trailon", "sfx_eat", "sfx_build_hammer_stone", "sfx_rock_destroyed", "sfx_wood_destroyed",
        })
            Sound(name);
        Particles("vfx_player_hit", "blood_splat");
        Particles("vfx_BloodHit", "blood_splat");
        Particles("vfx_odin_despawn", "grave_fog");
        Particles("vfx_ghost_spawn", "wraith_smoke");
        Particles("vfx_dragon_coldbreath", "frost_smoke");
        Particles("fx_GP_Activation", "gp_glow");
        Particles("fx_Lightning_red", "lightning_red");
        Particles("fx_bloodweapon_hit", "water_drop_noemissive");
        Particles("vfx_Place_stone_wall_2x1", "dust");

        // A pickable whose glow particles the altar borrows.
        GameObject thistle = Prefab("Pickable_Thistle");
        thistle.AddComponent<ZNetView>();
        ParticleChild(thistle, "light_glow");

        // The flame breath's damage area, cloned by the plug-in as a visual.
        GameObject flame = Prefab("Fader_Flamebreath_AOE");
        flame.AddComponent<ZNetView>();
        flame.AddComponent<SphereCollider>().radius = 2f;
        flame.AddComponent<Aoe>();
        ParticleChild(flame, "flame");
    }

    private static void CreateItems()
    {
        const ItemDrop.ItemData.ItemType material = ItemDrop.ItemData.ItemType.Material;
        foreach (string name in new[]
        {
            "Stone", "Wood", "ElderBark", "Iron", "Chain", "Ruby", "SurtlingCore", "Ectoplasm", "Eitr", "Sap", "ProustitePowder",
            "BarleyFlour", "Silver", "SilverOre", "Guck", "Ooze", "Resin",
        })
            Item(name, material, 50, 1f);
        Item("Coins", material, 999, 0f);
        // Raw meats and blood: materials that vampires drink.
        foreach (string name in new[]
        {
            "RawMeat", "DeerMeat", "NeckTail", "WolfMeat", "LoxMeat", "SerpentMeat", "ChickenMeat", "HareMeat", "BjornMeat",
            "AsksvinMeat", "VoltureMeat", "BugMeat", "Bloodbag", "GiantBloodSack",
        })
            Item(name, material, 20, 1f);

        foreach (string name in new[] { "TrophyBjorn", "TrophySerpent", "TrophyUlv", "TrophyGoblinBrute", "TrophyAsksvin", "TrophyMoose", "TrophyLeech" })
        {
            ItemDrop trophy = Item(name, ItemDrop.ItemData.ItemType.Trophy, 20, 2f);
            trophy.m_itemData.m_shared.m_itemStandOffsets.Add(new ItemStand.OrientationSettings
            {
                m_orientations = ItemStand.Orientation.Wall, m_rotation = new Vector3(0f, 180f, 0f)
            });
        }

        // Foods (health, stamina, eitr, regen, seconds) with the texture names their models use.
        Food("Cloudberry", 13f, 40f, 0f, 1f, 900f, "cloudberry_d");
        Food("RoyalJelly", 32f, 40f, 0f, 2f, 1200f, "Jelly_d", "JellyOuter");
        Food("SerpentStew", 80f, 26f, 0f, 4f, 1800f, "serpentstew");
        Food("WolfJerky", 33f, 33f, 0f, 3f, 1800f, "WolfJerky_d");
        Food("MinceMeatSauce", 40f, 13f, 0f, 3f, 1500f, "MinceMeatSauce_d");
        Food("BloodPudding", 25f, 75f, 0f, 4f, 1800f, "bloodpudding_d");
        Food("SeekerAspic", 28f, 85f, 60f, 5f, 1800f, "Seeker Aspic_d", "JellyOuter");

        // A mead: its effect comes from its status effect.
        ItemDrop mead = Item("MeadHealthMinor", ItemDrop.ItemData.ItemType.Consumable, 10, 1f, "mead_d");
        var potion = ScriptableObject.CreateInstance<SE_Stats>();
        potion.name = "Potion_health_minor";
        potion.m_name = "$item_meadhealthminor";
        potion.m_tooltip = "$item_meadhealthminor_description";
        potion.m_ttl = 10f;
        potion.m_healthRegenMultiplier = 2f;
        mead.m_itemData.m_shared.m_consumeStatusEffect = potion;
        s_db.m_StatusEffects.Add(potion);

        // Weapons, armour pieces and ammunition.
        ItemDrop club = Weapon("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, 12f);
        club.m_itemData.m_shared.m_damages.m_blunt = 12f;
        Weapon("SwordSilver", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, 0f).m_itemData.m_shared.m_damages.m_slash = 75f;
        Weapon("MaceSilver", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, 0f).m_itemData.m_shared.m_damages.m_blunt = 75f;
        Weapon("KnifeSilver", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives, 0f).m_itemData.m_shared.m_damages.m_slash = 45f;
        Item("ArrowSilver", ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f).m_itemData.m_shared.m_damages.m_pierce = 52f;
        ItemDrop shield = Item("ShieldSilver", ItemDrop.ItemData.ItemType.Shield, 1, 8f);
        shield.m_itemData.m_shared.m_blockPower = 52f;
        shield.m_itemData.m_shared.m_useDurability = true;
        Item("SilverNecklace", ItemDrop.ItemData.ItemType.Misc, 30, 0.1f);

        // Attack items of creatures (the serpent's taunt, the boss breaths the plug-in clones).
        ItemDrop taunt = Weapon("Serpent_taunt", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 0f);
        taunt.m_itemData.m_shared.m_attack.m_attackAnimation = "taunt";
        taunt.m_itemData.m_shared.m_triggerEffect = Effects("sfx_serpent_taunt");
        ItemDrop fire = Weapon("Fader_Flamebreath", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 0f);
        fire.m_itemData.m_shared.m_damages.m_fire = 60f;
        fire.m_itemData.m_shared.m_triggerEffect = Effects("sfx_fader_firebreath_out");
        ItemDrop frost = Weapon("dragon_coldbreath", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 0f);
        frost.m_itemData.m_shared.m_damages.m_frost = 60f;
        frost.m_itemData.m_shared.m_triggerEffect = Effects("vfx_dragon_coldbreath", "sfx_dragon_coldbreath_trailon");
    }

    private static void CreatePieces()
    {
        Station("piece_workbench", "$piece_workbench", Piece.PieceCategory.Crafting, WearNTear.MaterialType.Wood);
        Station("piece_magetable", "$piece_magetable", Piece.PieceCategory.Crafting, WearNTear.MaterialType.Wood);
        Station("piece_preptable", "$piece_preptable", Piece.PieceCategory.Crafting, WearNTear.MaterialType.Wood);
        Station("piece_cauldron", "$piece_cauldron", Piece.PieceCategory.Crafting, WearNTear.MaterialType.Iron);
        Station("piece_MeadCauldron", "$piece_meadcauldron", Piece.PieceCategory.Crafting, WearNTear.MaterialType.Iron);

        GameObject bed = BuildPiece("bed", "$piece_bed", Piece.PieceCategory.Furniture, WearNTear.MaterialType.Wood, "bed_d");
        Piece bedPiece = bed.GetComponent<Piece>();
        bedPiece.m_comfort = 1;
        bedPiece.m_comfortGroup = Piece.ComfortGroup.Bed;
        bed.AddComponent<Bed>().m_spawnPoint = Child(bed, "spawnpoint", new Vector3(0f, 0.5f, 0f));

        GameObject firePit = BuildPiece("fire_pit", "$piece_firepit", Piece.PieceCategory.Misc, WearNTear.MaterialType.Stone, "firepit_d");
        Piece firePiece = firePit.GetComponent<Piece>();
        firePiece.m_comfort = 1;
        firePiece.m_comfortGroup = Piece.ComfortGroup.Fire;
        Fireplace fireplace = firePit.AddComponent<Fireplace>();
        fireplace.m_startFuel = 10f;
        fireplace.m_secPerFuel = 300f;
        fireplace.m_enabledObject = Child(firePit, "_enabled", Vector3.zero).gameObject;
        GameObject heat = Child(fireplace.m_enabledObject, "heat", Vector3.zero).gameObject;
        SphereCollider heatSphere = heat.AddComponent<SphereCollider>();
        heatSphere.radius = 3f;
        heatSphere.isTrigger = true;
        heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;

        GameObject floor = BuildPiece("stone_floor_2x2", "$piece_stonefloor2x2", Piece.PieceCategory.BuildingStonecutter, WearNTear.MaterialType.Stone, "stone_floor_d");
        floor.GetComponent<WearNTear>().m_supports = true;

        var hammer = PieceTable("_HammerPieceTable", Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting,
            Piece.PieceCategory.BuildingWorkbench, Piece.PieceCategory.BuildingStonecutter, Piece.PieceCategory.Furniture);
        foreach (string name in new[] { "piece_workbench", "piece_magetable", "piece_preptable", "piece_cauldron", "piece_MeadCauldron", "bed", "fire_pit", "stone_floor_2x2" })
            hammer.m_pieces.Add(Find(name));
        ItemDrop hammerItem = Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
        hammerItem.m_itemData.m_shared.m_buildPieces = hammer;
        hammerItem.m_itemData.m_shared.m_useDurability = true;

        // The serving tray places feasts (placeable foods).
        var tray = PieceTable("_FeasterPieceTable", Piece.PieceCategory.Food, Piece.PieceCategory.Meads);
        foreach (string name in new[] { "FeastMeadows", "FeastBlackforest", "FeastSwamps", "FeastMountains", "FeastPlains", "FeastAshlands", "FeastDeepNorth" })
        {
            ItemDrop feast = Food(name, 35f, 35f, 0f, 2f, 3000f, "feast_d");
            feast.m_itemData.m_shared.m_maxStackSize = 10;
            var piece = feast.gameObject.AddComponent<Piece>();
            piece.m_name = feast.m_itemData.m_shared.m_name;
            piece.m_category = Piece.PieceCategory.Food;
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = feast, m_amount = 1, m_recover = true } };
            WearNTear wear = feast.gameObject.AddComponent<WearNTear>();
            wear.m_supports = false;
            wear.m_new = feast.transform.Find("attach").gameObject;
            tray.m_pieces.Add(feast.gameObject);
        }
        ItemDrop feaster = Item("Feaster", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
        feaster.m_itemData.m_shared.m_buildPieces = tray;
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root, false);
        s_scene.m_prefabs.Add(go);
        return go;
    }

    private static GameObject Find(string name) => s_scene.m_prefabs.Find(prefab => prefab.name == name);

    private static Transform Child(GameObject parent, string name, Vector3 position)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = position;
        return child.transform;
    }

    /// <summary>A small box model (mesh and material with textures of these names) on a child.</summary>
    private static GameObject Model(GameObject parent, string name, params string[] textures)
    {
        GameObject model = Child(parent, name, Vector3.zero).gameObject;
        model.AddComponent<MeshFilter>().sharedMesh = Cube();
        var materials = new List<Material>();
        foreach (string texture in textures.Length > 0 ? textures : new[] { parent.name + "_d" })
            materials.Add(new Material(Shader.Find("Standard")) { name = texture, mainTexture = new Texture2D(4, 4) { name = texture } });
        model.AddComponent<MeshRenderer>().sharedMaterials = materials.ToArray();
        model.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        return model;
    }

    private static Mesh Cube()
    {
        if (s_cube != null) return s_cube;
        s_cube = new Mesh { name = "item_box" };
        float h = 0.15f;
        s_cube.vertices = new[]
        {
            new Vector3(-h, 0f, -h), new Vector3(h, 0f, -h), new Vector3(h, 2f * h, -h), new Vector3(-h, 2f * h, -h),
            new Vector3(-h, 0f, h), new Vector3(h, 0f, h), new Vector3(h, 2f * h, h), new Vector3(-h, 2f * h, h),
        };
        s_cube.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
        s_cube.RecalculateBounds();
        return s_cube;
    }

    private static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type, int stack, float weight, params string[] textures)
    {
        GameObject prefab = Prefab(name);
        ZNetView view = prefab.AddComponent<ZNetView>();
        view.m_persistent = true;
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = shared.m_name + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_weight = weight;
        Model(prefab, "attach", textures);
        s_db.m_items.Add(prefab);
        return drop;
    }

    private static ItemDrop Food(string name, float health, float stamina, float eitr, float regen, float seconds, params string[] textures)
    {
        ItemDrop food = Item(name, ItemDrop.ItemData.ItemType.Consumable, 10, 1f, textures);
        ItemDrop.ItemData.SharedData shared = food.m_itemData.m_shared;
        shared.m_food = health;
        shared.m_foodStamina = stamina;
        shared.m_foodEitr = eitr;
        shared.m_foodRegen = regen;
        shared.m_foodBurnTime = seconds;
        return food;
    }

    private static ItemDrop Weapon(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float blockPower)
    {
        ItemDrop weapon = Item(name, type, 1, 2f);
        ItemDrop.ItemData.SharedData shared = weapon.m_itemData.m_shared;
        shared.m_skillType = skill;
        shared.m_blockPower = blockPower;
        shared.m_useDurability = true;
        shared.m_maxQuality = 4;
        shared.m_attack.m_attackAnimation = "swing";
        shared.m_attack.m_attackStamina = 6f;
        return weapon;
    }

    private static GameObject BuildPiece(string name, string token, Piece.PieceCategory category, WearNTear.MaterialType material, params string[] textures)
    {
        GameObject prefab = Prefab(name);
        ZNetView view = prefab.AddComponent<ZNetView>();
        view.m_persistent = true;
        view.m_type = ZDO.ObjectType.Solid;
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_category = category;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Find(material == WearNTear.MaterialType.Stone ? "Stone" : "Wood").GetComponent<ItemDrop>(), m_amount = 5 } };
        WearNTear wear = prefab.AddComponent<WearNTear>();
        wear.m_materialType = material;
        wear.m_new = Model(prefab, "new", textures);
        wear.m_worn = Child(prefab, "worn", Vector3.zero).gameObject;
        wear.m_broken = Child(prefab, "broken", Vector3.zero).gameObject;
        wear.m_destroyedEffect = Effects(material == WearNTear.MaterialType.Stone ? "sfx_rock_destroyed" : "sfx_wood_destroyed");
        piece.m_placeEffect = Effects("vfx_Place_stone_wall_2x1", "sfx_build_hammer_stone");
        return prefab;
    }

    /// <summary>A crafting station piece with its area marker, base area, in-use and fire indicators.</summary>
    private static GameObject Station(string name, string token, Piece.PieceCategory category, WearNTear.MaterialType material)
    {
        GameObject prefab = BuildPiece(name, token, category, material, name + "_d");
        CraftingStation station = prefab.AddComponent<CraftingStation>();
        station.m_name = token;
        station.m_areaMarker = Child(prefab, "AreaMarker", Vector3.zero).gameObject;
        station.m_areaMarker.AddComponent<CircleProjector>().m_radius = 20f;
        Child(prefab, "InUse", Vector3.zero);
        Child(prefab, "HaveFire", Vector3.zero);
        GameObject area = Child(prefab, "PlayerBase", Vector3.zero).gameObject;
        SphereCollider sphere = area.AddComponent<SphereCollider>();
        sphere.radius = 20f;
        sphere.isTrigger = true;
        area.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        return prefab;
    }

    private static PieceTable PieceTable(string name, params Piece.PieceCategory[] categories)
    {
        var table = Child(s_root.gameObject, name, Vector3.zero).gameObject.AddComponent<PieceTable>();
        table.m_categories.AddRange(categories);
        return table;
    }

    private static void Sound(string name)
    {
        GameObject prefab = Prefab(name);
        prefab.AddComponent<AudioSource>();
        // ZSFX is added with no audio clips configured, so these sound prefabs play nothing,
        // unlike the game's sfx prefabs, which carry their clips.
        prefab.AddComponent<ZSFX>();
        TimedDestruction timed = prefab.AddComponent<TimedDestruction>();
        timed.m_timeout = 2f;
        timed.m_triggerOnAwake = true;
    }

    private static void Particles(string name, string materialName)
    {
        GameObject prefab = Prefab(name);
        ParticleChild(prefab, materialName);
        TimedDestruction timed = prefab.AddComponent<TimedDestruction>();
        timed.m_timeout = 2f;
        timed.m_triggerOnAwake = true;
    }

    private static void ParticleChild(GameObject parent, string materialName)
    {
        GameObject child = Child(parent, "particles", Vector3.zero).gameObject;
        // The particle system keeps its default settings and only its material name matches, so it
        // does not look like the game's effect.
        child.AddComponent<ParticleSystem>();
        child.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = materialName };
    }

    private static EffectList Effects(params string[] names)
    {
        var list = new List<EffectList.EffectData>();
        foreach (string name in names) list.Add(new EffectList.EffectData { m_prefab = Find(name) });
        return new EffectList { m_effectPrefabs = list.ToArray() };
    }
}
