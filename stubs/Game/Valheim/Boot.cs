// Stand-in for the game's start-up: world singletons, vanilla content made in code, the plug-in loaded (not the game's code).
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ValheimStandIn
{
    public static class GameWorld
    {
        public const float FrameTime = 0.05f;
        public const int Seed = 12345;
        public static GameObject PrefabRoot;   // inactive container: prefabs under it never wake
        public static bool Booted;

        public static void Boot(string pluginFolderOrDll)
        {
            if (Booted) return;
            Booted = true;
            Random.InitState(Seed);
            PrefabRoot = new GameObject("_VanillaPrefabs");
            PrefabRoot.SetActive(false);
            Object.DontDestroyOnLoad(PrefabRoot);

            // The plug-in's Awake (config, skill, commands, Harmony patches) runs before the world exists.
            if (File.Exists(pluginFolderOrDll)) BepInEx.Bootstrap.Chainloader.LoadPlugin(pluginFolderOrDll);
            else BepInEx.Bootstrap.Chainloader.LoadPlugins(pluginFolderOrDll);

            new WorldGenerator();
            new ZRoutedRpc();
            new ZDOMan();
            Single<ZNet>("_ZNet");
            Single<ZNetScene>("_ZNetScene");
            Single<ZoneSystem>("_ZoneSystem");
            Single<EnvMan>("_EnvMan");
            var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            terrain.AddComponent<Heightmap>();
            // The collider's heights come from a delegate over the world generator here; Unity's
            // TerrainCollider has no such member and takes its heights from its TerrainData.
            terrain.AddComponent<TerrainCollider>().heightAt = (x, z) => WorldGenerator.instance.GetHeight(x, z);
            Single<ObjectDB>("_ObjectDB");
            Single<Tutorial>("_Tutorial");
            Single<MessageHud>("_MessageHud");
            Single<Console>("_Console");
            Single<Chat>("_Chat");
            Single<GameCamera>("_GameCamera");

            MakeContent();
            Jotunn.Managers.PrefabManager.FireVanillaPrefabsAvailable();

            var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), OnGround(0f, 0f), Quaternion.identity).GetComponent<Player>();
            Player.m_localPlayer = player;
            Aim(player.m_eye.position + Vector3.forward * 10f);
        }

        static T Single<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        public static void Step(float seconds)
        {
            int frames = Mathf.CeilToInt(seconds / FrameTime - 0.001f);
            for (int i = 0; i < frames; i++) Engine.Step(FrameTime);
        }

        public static void Shutdown()
        {
            // Destroying the plug-ins' objects runs their OnDestroy (the Harmony patches are removed).
            foreach (var plugin in BepInEx.Bootstrap.Chainloader.Plugins)
                if (plugin) Object.DestroyImmediate(plugin.gameObject);
        }

        public static Vector3 OnGround(float x, float z) => new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);

        /// <summary>Turns the player toward the point and puts the camera at its eye looking there.</summary>
        public static void Aim(Vector3 point)
        {
            Player p = Player.m_localPlayer;
            Vector3 flat = point - p.transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f) p.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            Vector3 eye = p.m_eye.position, dir = point - eye;
            if (dir.sqrMagnitude < 0.0001f) dir = p.transform.forward;
            Quaternion look = Quaternion.LookRotation(dir.normalized, Vector3.up);
            p.m_eye.rotation = look;
            GameCamera.instance.transform.position = eye;
            GameCamera.instance.transform.rotation = look;
        }

        // ---------- vanilla content ----------

        static readonly Dictionary<string, GameObject> s_items = new Dictionary<string, GameObject>();

        static GameObject Prefab(string name, string layer)
        {
            var go = new GameObject(name);
            go.transform.SetParent(PrefabRoot.transform, false);
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<ZNetView>().m_persistent = true;   // as the game's creatures, items and pieces are
            return go;
        }

        static GameObject Child(GameObject parent, string name, string layer, Vector3 pos)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = pos;
            return go;
        }

        static void Model(GameObject parent, string layer, Vector3 size, Color color)
        {
            var m = Child(parent, "model", layer, new Vector3(0f, size.y / 2f, 0f));
            m.AddComponent<MeshFilter>();
            m.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = parent.name + "_mat", color = color };
            m.AddComponent<BoxCollider>().size = size;
        }

        static void Item(string name, string label, float food = 0f, float stamina = 0f)
        {
            var go = Prefab(name, "item");
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = label;
            drop.m_itemData.m_shared.m_food = food;
            drop.m_itemData.m_shared.m_foodStamina = stamina;
            go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            s_items[name] = go;
        }

        static Piece.Requirement[] Cost(params (string item, int amount)[] cost)
        {
            var reqs = new Piece.Requirement[cost.Length];
            for (int i = 0; i < cost.Length; i++)
                reqs[i] = new Piece.Requirement { m_resItem = s_items[cost[i].item].GetComponent<ItemDrop>(), m_amount = cost[i].amount, m_recover = true };
            return reqs;
        }

        static GameObject MakePiece(string name, string label, string category, CraftingStation station, params (string, int)[] cost)
        {
            var go = Prefab(name, "piece");
            var piece = go.AddComponent<Piece>();
            piece.m_name = label;
            piece.m_description = label;
            piece.m_category = category;
            piece.m_craftingStation = station;
            piece.m_resources = Cost(cost);
            return go;
        }

        static GameObject Creature<TChar, TAI>(string name, float walk, float run, float health, float height, string meat, string hide)
            where TChar : Character where TAI : BaseAI
        {
            var go = Prefab(name, "character");
            var c = go.AddComponent<TChar>();
            c.m_name = name;
            c.m_walkSpeed = walk;
            c.m_runSpeed = run;
            c.m_health = health;
            go.AddComponent<TAI>();
            Capsule(go, height, Mathf.Min(0.5f, height / 2f));
            if (meat != null)
            {
                var drops = go.AddComponent<CharacterDrop>();
                drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_items[meat], m_amountMin = 1, m_amountMax = 2, m_chance = 1f });
                if (hide != null) drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_items[hide], m_amountMin = 1, m_amountMax = 1, m_chance = 1f });
            }
            return go;
        }

        static void Eats(GameObject creature, bool tameable, params string[] food)
        {
            var ai = creature.GetComponent<MonsterAI>();
            foreach (string f in food) ai.m_consumeItems.Add(s_items[f].GetComponent<ItemDrop>());
            if (tameable) creature.AddComponent<Tameable>();
        }

        static void Capsule(GameObject go, float height, float radius)
        {
            var col = go.AddComponent<CapsuleCollider>();
            col.height = height;
            col.radius = radius;
            col.center = new Vector3(0f, height / 2f, 0f);
        }

        static void Box(GameObject go, Vector3 size)
        {
            var col = go.AddComponent<BoxCollider>();
            col.size = size;
            col.center = new Vector3(0f, size.y / 2f, 0f);
        }

        static void MakeContent()
        {
            foreach (string name in "Wood Stone Resin Flint Coal Dandelion Thistle Barley Flax Hammer".Split(' ')) Item(name, name);
            Item("LeatherScraps", "Leather scraps"); Item("RoundLog", "Core wood"); Item("DeerHide", "Deer hide");
            Item("BoneFragments", "Bone fragments"); Item("RawMeat", "Boar meat"); Item("DeerMeat", "Deer meat");
            Item("NeckTail", "Neck tail"); Item("WolfMeat", "Wolf meat"); Item("LoxMeat", "Lox meat"); Item("HareMeat", "Hare meat");
            Item("WolfPelt", "Wolf pelt"); Item("LoxPelt", "Lox pelt"); Item("FishRaw", "Raw fish");
            Item("Mushroom", "Mushroom", 15f, 15f); Item("MushroomYellow", "Yellow mushroom", 10f, 30f); Item("MushroomBlue", "Blue mushroom", 10f, 25f);
            Item("Raspberry", "Raspberries", 7f, 20f); Item("Blueberries", "Blueberries", 8f, 25f); Item("Cloudberry", "Cloudberries", 13f, 40f);
            Item("Carrot", "Carrot", 10f, 32f); Item("Honey", "Honey", 8f, 35f);

            var workbench = MakePiece("piece_workbench", "Workbench", "Crafting", null, ("Wood", 10));
            var station = workbench.AddComponent<CraftingStation>();
            station.m_name = "Workbench";
            Model(workbench, "piece", new Vector3(2f, 1f, 1f), new Color(0.45f, 0.3f, 0.18f));

            var stakes = MakePiece("piece_sharpstakes", "Sharp stakes", "Defense", station, ("Wood", 6));
            stakes.AddComponent<WearNTear>();
            var aoe = Child(stakes, "Aoe", "piece_nonsolid", new Vector3(0f, 0.5f, 0f));
            aoe.AddComponent<Aoe>();
            aoe.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 1f);
            Model(stakes, "piece", new Vector3(2f, 1f, 0.5f), new Color(0.55f, 0.4f, 0.25f));

            var wall = MakePiece("woodwall", "Wood wall", "Building", station, ("Wood", 2));
            var wear = wall.AddComponent<WearNTear>();
            wear.m_destroyedEffect = new EffectList();
            wear.m_hitEffect = new EffectList();
            Model(wall, "piece", new Vector3(2f, 2f, 0.2f), new Color(0.5f, 0.35f, 0.2f));

            var table = new GameObject("_HammerPieceTable");
            table.transform.SetParent(PrefabRoot.transform, false);
            var pieces = table.AddComponent<PieceTable>();
            pieces.m_pieces.AddRange(new[] { workbench, wall, stakes });
            s_items["Hammer"].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = pieces;

            Creature<Character, AnimalAI>("Deer", 2f, 8f, 20f, 1.6f, "DeerMeat", "DeerHide");
            Creature<Character, AnimalAI>("Hare", 2f, 7f, 10f, 0.5f, "HareMeat", "LeatherScraps");
            var boar = Creature<Humanoid, MonsterAI>("Boar", 2f, 5f, 30f, 0.9f, "RawMeat", "LeatherScraps");
            Eats(boar, true, "Raspberry", "Blueberries", "Mushroom", "Carrot");
            var wolf = Creature<Humanoid, MonsterAI>("Wolf", 3f, 8f, 80f, 1.1f, "WolfMeat", "WolfPelt");
            Eats(wolf, true, "RawMeat", "DeerMeat", "NeckTail", "WolfMeat", "LoxMeat", "HareMeat");
            var lox = Creature<Humanoid, MonsterAI>("Lox", 1.5f, 5f, 1000f, 3f, "LoxMeat", "LoxPelt");
            Eats(lox, true, "Cloudberry", "Barley", "Flax");
            var neck = Creature<Humanoid, MonsterAI>("Neck", 2f, 4f, 20f, 0.6f, "NeckTail", null);
            Eats(neck, false, "FishRaw");
            var crow = Creature<Character, AnimalAI>("Crow", 5f, 8f, 5f, 0.3f, null, null);
            crow.GetComponent<Character>().m_flying = true;

            var tree = Prefab("Beech1", "Default");
            Capsule(tree, 12f, 0.4f);
            tree.AddComponent<TreeBase>();
            var copper = Prefab("rock4_copper", "static_solid");
            Box(copper, new Vector3(4f, 3f, 4f));
            copper.AddComponent<MineRock5>();
            var tin = Prefab("MineRock_Tin", "static_solid");
            tin.AddComponent<SphereCollider>().radius = 1.2f;
            tin.AddComponent<MineRock>();
            var rock = Prefab("Rock_3", "static_solid");
            Box(rock, new Vector3(2f, 1.5f, 2f));
            rock.AddComponent<Destructible>();
            var stump = Prefab("stubbe", "Default");
            Capsule(stump, 1f, 0.5f);
            stump.AddComponent<Destructible>().m_destructibleType = DestructibleType.Tree;

            var playerPrefab = Prefab("Player", "character");
            var player = playerPrefab.AddComponent<Player>();
            player.m_name = "Player";
            player.m_eye = Child(playerPrefab, "EyePos", "character", new Vector3(0f, 1.6f, 0f)).transform;
            Capsule(playerPrefab, 1.8f, 0.4f);

            foreach (GameObject item in s_items.Values) ObjectDB.instance.m_items.Add(item);
            ObjectDB.instance.UpdateRegisters();
            foreach (Transform t in PrefabRoot.GetComponentsInChildren<Transform>(true))
                if (t.parent == PrefabRoot.transform && t.GetComponent<ZNetView>()) ZNetScene.instance.AddPrefab(t.gameObject);
        }
    }
}
