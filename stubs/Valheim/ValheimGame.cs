// Stand-in for the game's own start: the world in the game's order, then the local player.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ValheimGame
{
    /// <summary>Raised once ObjectDB and ZNetScene hold the vanilla prefabs.</summary>
    public static event Action PrefabsLoaded;

    private static readonly List<GameObject> s_objects = new List<GameObject>();
    private static List<GameObject> s_vanillaPrefabs, s_vanillaItems;
    private static List<Recipe> s_vanillaRecipes;
    private static List<StatusEffect> s_vanillaEffects;

    /// <summary>
    /// Starts a world (the saved one, if a session saved before): ObjectDB and ZNetScene with the
    /// vanilla prefabs, PrefabsLoaded, then ZNet as server (ZDOMan, ZRoutedRpc), the world
    /// (ZoneSystem, EnvMan...), Game, and the HUD and console.
    /// </summary>
    public static void StartWorld()
    {
        if (ZNet.instance != null) return;
        ObjectDB db = Root("_ObjectDB").AddComponent<ObjectDB>();
        // ZNetScene wakes once it holds every prefab, as the game's scene object does.
        GameObject sceneRoot = Root("_NetScene");
        sceneRoot.SetActive(false);
        ZNetScene scene = sceneRoot.AddComponent<ZNetScene>();
        ZNetScene.instance = scene;
        // The vanilla prefabs are assets made once per process: a later world lists the same objects.
        if (s_vanillaPrefabs == null)
        {
            VanillaItems.Create(db, scene);
            VanillaCreatures.Create(db, scene);
            s_vanillaPrefabs = new List<GameObject>(scene.m_prefabs);
            s_vanillaItems = new List<GameObject>(db.m_items);
            s_vanillaRecipes = new List<Recipe>(db.m_recipes);
            s_vanillaEffects = new List<StatusEffect>(db.m_StatusEffects);
        }
        else
        {
            scene.m_prefabs.AddRange(s_vanillaPrefabs);
            db.m_items.AddRange(s_vanillaItems);
            db.m_recipes.AddRange(s_vanillaRecipes);
            db.m_StatusEffects.AddRange(s_vanillaEffects);
            db.UpdateRegisters();
        }
        PrefabsLoaded?.Invoke();
        sceneRoot.SetActive(true);

        Root("_ZNet").AddComponent<ZNet>();
        new WorldGenerator();
        GameObject world = Root("_World");
        world.AddComponent<ZoneSystem>();
        world.AddComponent<EnvMan>();
        world.AddComponent<Pathfinding>();
        Root("_Game").AddComponent<Game>();

        GameObject hud = Root("_Hud");
        hud.AddComponent<Hud>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Minimap>();
        hud.AddComponent<EnemyHud>();
        hud.AddComponent<InventoryGui>();
        hud.AddComponent<Menu>();
        hud.AddComponent<TextViewer>();
        Root("_Console").AddComponent<Console>();
        Root("_GameCamera").AddComponent<GameCamera>();
    }

    private static GameObject Root(string name)
    {
        var go = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        s_objects.Add(go);
        return go;
    }

    /// <summary>Spawns the local player from the "Player" prefab on the ground at the start temple
    /// and loads it from its profile (saved under this name earlier in the process, if any).</summary>
    public static Player SpawnLocalPlayer(string name = "Tester")
    {
        Vector3 spawn = new Vector3(0f, ZoneSystem.instance.m_groundHeight, 0f);
        GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), spawn, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        var profile = new PlayerProfile(name);
        profile.Load();
        Game.instance.SetPlayerProfile(profile);
        player.SetPlayerID(profile.GetPlayerID(), profile.GetName());
        player.SetLocalPlayer();
        profile.LoadPlayerData(player);
        return player;
    }

    /// <summary>Ends the session as logging out does: saves the player and the world (unless told
    /// not to), then removes the world, so StartWorld can load it again.</summary>
    public static void StopWorld(bool save = true)
    {
        if (ZNet.instance == null) return;
        if (save)
        {
            Game.instance.SavePlayerProfile(true, true);
            ZNet.instance.SaveWorld(true);
        }
        foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            UnityEngine.Object.DestroyImmediate(view.gameObject);
        foreach (GameObject go in s_objects)
            if (go != null) UnityEngine.Object.DestroyImmediate(go);
        s_objects.Clear();
    }
}
