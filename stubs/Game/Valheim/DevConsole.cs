// Stand-in for the game's console with its dev commands and the player's hands, driven by text lines (not the game's code).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimStandIn
{
    /// <summary>
    /// Turns one typed line into an action on the local player and the world. Run splits the line
    /// on spaces, lowercases the first word and compares it with the first word of each usage in
    /// the command table, then passes the remaining words to that command's handler. The readers F
    /// and Arg throw ArgumentException, and Run catches it and prints the message with the
    /// command's usage, so a bad argument is reported rather than thrown on. A line that no table
    /// entry claims goes to Terminal.TryRunCommand. Quit is checked before the table, so its empty
    /// handler never runs. Aim-based commands cast a ray up to 50 m from the game camera, turning
    /// the player's enabled colliders off for the cast. Place checks every resource before it takes
    /// any of them.
    /// </summary>
    public static class DevConsole
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static readonly (string usage, string help, Action<string[]> run)[] s_commands =
        {
            ("help", "lists the commands, the mod's included", a => Help()),
            ("devcommands", "allows cheat commands", a => Say("Dev commands: " + (Terminal.m_cheat = !Terminal.m_cheat))),
            ("spawn PREFAB [X Z]", "a creature, item or object at the player, or on the ground at X Z", Spawn),
            ("goto X Z", "moves the player onto the ground there", Goto),
            ("pos", "the player's position, the ground's height and its paint", a => Pos()),
            ("wait S", "runs the game for S seconds of frames", a => { GameWorld.Step(F(a, 0)); Say("Waited " + Num(F(a, 0)) + " s, " + Clock()); }),
            ("skiptime S", "moves world time on by S seconds", a => SetTime(ZNet.instance.GetTimeSeconds() + F(a, 0))),
            ("tod F", "moves world time on to the next day fraction F", Tod),
            ("env NAME", "sets the weather (Rain is wet, Clear is dry)", Env),
            ("raiseskill NAME N", "raises a skill by N levels", RaiseSkill),
            ("give ITEM [N]", "puts items into the inventory", Give),
            ("drop ITEM", "drops one item onto the ground ahead", Drop),
            ("inventory", "lists the inventory", a => ListInventory()),
            ("look X Y Z", "aims the camera and eye at a point", Look),
            ("key K[+K]", "presses keys for one frame (Mouse1, LeftShift+Mouse1)", Key),
            ("hover", "the hover text of what the aim hits", a => Hover()),
            ("use", "interacts with what the aim hits", a => Use(false)),
            ("hold", "hold-interacts with what the aim hits", a => Use(true)),
            ("useitem ITEM", "uses an item from the inventory on what the aim hits", UseItem),
            ("build [PIECE]", "lists the hammer's pieces, or selects one (place mode)", Build),
            ("place", "places the selected piece where the aim meets the ground, paying its cost; leaves place mode", a => Place()),
            ("nearby [R]", "the objects within R m (default 10) with their child objects", Nearby),
            ("quit", "ends the game", a => { }),
        };

        /// <summary>Runs one console line; false when the line is quit.</summary>
        public static bool Run(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            string name = words[0].ToLowerInvariant();
            if (name == "quit") return false;
            foreach (var cmd in s_commands)
            {
                if (cmd.usage.Split(' ')[0] != name) continue;
                try { cmd.run(words.Skip(1).ToArray()); }
                catch (ArgumentException e) { Say(e.Message + ". Usage: " + cmd.usage); }
                return true;
            }
            if (!Terminal.TryRunCommand(line.Trim())) Say("Unknown command: " + words[0] + " (try help)");
            return true;
        }

        static void Say(string text) => System.Console.Out.WriteLine(text);

        static Player Me => Player.m_localPlayer;

        static float F(string[] a, int i)
        {
            if (i >= a.Length || !float.TryParse(a[i], NumberStyles.Float, Inv, out float v)) throw new ArgumentException("Expected a number");
            return v;
        }

        static string Arg(string[] a, int i) => i < a.Length ? a[i] : throw new ArgumentException("Missing argument");

        static string Num(float v) => v.ToString("0.##", Inv);

        static string V(Vector3 v) => string.Format(Inv, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

        static void Help()
        {
            Say("Commands:");
            foreach (var cmd in s_commands) Say("  " + cmd.usage.PadRight(20) + cmd.help);
            foreach (var pair in Terminal.commands.OrderBy(p => p.Key))
                Say("  " + pair.Key.PadRight(20) + pair.Value.Description + (pair.Value.IsCheat ? " (cheat)" : ""));
        }

        static Vector3 Ahead(float metres)
        {
            Vector3 p = Me.transform.position + Me.transform.forward * metres;
            return GameWorld.OnGround(p.x, p.z);
        }

        static void Spawn(string[] a)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(Arg(a, 0)) ?? ObjectDB.instance.GetItemPrefab(a[0]);
            if (!prefab) { Say("Unknown prefab: " + a[0]); return; }
            Vector3 pos = a.Length >= 3 ? GameWorld.OnGround(F(a, 1), F(a, 2)) : Ahead(2f);
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
            Say("Spawned " + Utils.GetPrefabName(go) + " at " + V(pos));
        }

        static void Goto(string[] a)
        {
            Vector3 pos = GameWorld.OnGround(F(a, 0), F(a, 1));
            Me.transform.position = pos;
            GameWorld.Aim(Me.m_eye.position + Me.transform.forward * 10f);
            Say("Moved to " + V(pos));
        }

        static void Pos()
        {
            Vector3 p = Me.transform.position;
            Heightmap hmap = Heightmap.FindHeightmap(p);
            Color c = hmap ? hmap.GetPaintMask(p) : default;
            string paint = c.r > 0.5f ? "dirt" : c.g > 0.3f ? "cultivated" : c.b > 0.5f ? "paved" : "none";
            Say("Position " + V(p) + ", ground " + Num(WorldGenerator.instance.GetHeight(p.x, p.z)) + ", paint " + paint);
        }

        static string Clock()
        {
            double t = ZNet.instance.GetTimeSeconds();
            long day = (long)(t / EnvMan.instance.m_dayLengthSec);
            return "day " + day + ", time of day " + EnvMan.instance.GetDayFraction().ToString("0.000", Inv);
        }

        static void SetTime(double seconds)
        {
            ZNet.instance.SetNetTime(seconds);
            Say("World time " + seconds.ToString("0", Inv) + " s: " + Clock());
        }

        static void Tod(string[] a)
        {
            float f = F(a, 0);
            if (f < 0f || f >= 1f) throw new ArgumentException("The day fraction must be from 0 up to 1");
            double len = EnvMan.instance.m_dayLengthSec, now = ZNet.instance.GetTimeSeconds();
            double target = Math.Floor(now / len) * len + f * len;
            if (target <= now) target += len;
            SetTime(target);
        }

        static void Env(string[] a)
        {
            EnvMan.instance.SetForceEnvironment(a.Length > 0 ? a[0] : "");
            Say("Weather: " + EnvMan.instance.GetCurrentEnvironment() + (EnvMan.IsWet() ? " (wet)" : " (dry)"));
        }

        static void RaiseSkill(string[] a)
        {
            if (!Skills.TryGetType(Arg(a, 0), out Skills.SkillType type)) { Say("Unknown skill: " + a[0]); return; }
            Me.m_skills.AddLevels(type, F(a, 1));
            Say("Skill " + a[0] + " is now " + Me.GetSkillLevel(type).ToString("0.#", Inv));
        }

        static void Give(string[] a)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Arg(a, 0));
            if (!prefab) { Say("Unknown item: " + a[0]); return; }
            int n = a.Length > 1 ? (int)F(a, 1) : 1;
            Say(Me.GetInventory().AddItem(prefab, n) ? "Added " + n + " " + prefab.name : "Not enough room for " + n + " " + prefab.name);
        }

        static void Drop(string[] a)
        {
            string name = Arg(a, 0);
            if (Me.GetInventory().CountItems(name) <= 0) { Say("You have no " + name); return; }
            Me.GetInventory().RemoveItem(name, 1);
            Vector3 pos = Ahead(1.5f);
            Object.Instantiate(ObjectDB.instance.GetItemPrefab(name), pos, Quaternion.identity);
            Say("Dropped " + name + " at " + V(pos));
        }

        static void ListInventory()
        {
            var items = Me.GetInventory().GetAllItems();
            if (items.Count == 0) { Say("Inventory is empty"); return; }
            foreach (ItemDrop.ItemData item in items)
                Say("  " + (item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name) + " x" + item.m_stack
                    + " at (" + item.m_gridPos.x + "," + item.m_gridPos.y + ")");
        }

        static void Look(string[] a)
        {
            var point = new Vector3(F(a, 0), F(a, 1), F(a, 2));
            GameWorld.Aim(point);
            Say("Looking at " + V(point) + ", " + Num(Vector3.Distance(Me.m_eye.position, point)) + " m from the eye");
        }

        static void Key(string[] a)
        {
            var keys = new List<KeyCode>();
            foreach (string k in Arg(a, 0).Split('+'))
            {
                if (!Enum.TryParse(k, true, out KeyCode code)) { Say("Unknown key: " + k); return; }
                keys.Add(code);
            }
            Engine.Press(keys.ToArray());
            Engine.Step(GameWorld.FrameTime);
            Say("Pressed " + string.Join("+", keys));
        }

        /// <summary>What the camera looks at within 50 m, the player's own colliders left out.</summary>
        static bool Aimed(out RaycastHit hit)
        {
            Transform cam = GameCamera.instance.transform;
            var own = Me.GetComponentsInChildren<Collider>().Where(c => c.enabled).ToList();
            foreach (Collider c in own) c.enabled = false;
            bool ok = Physics.Raycast(cam.position, cam.forward, out hit, 50f, ~0);
            foreach (Collider c in own) c.enabled = true;
            return ok;
        }

        static T Target<T>(out string what) where T : class
        {
            what = null;
            if (!Aimed(out RaycastHit hit)) { Say("Nothing there"); return null; }
            what = hit.collider.transform.root.name + " (" + Num(hit.distance) + " m)";
            T found = hit.collider.GetComponentInParent<T>();
            if (found == null) Say("Looking at " + what + ": nothing to " + (typeof(T) == typeof(Hoverable) ? "read" : "use"));
            return found;
        }

        static void Hover()
        {
            Hoverable h = Target<Hoverable>(out string what);
            if (h != null) Say(Localization.instance.Localize(h.GetHoverText()));
        }

        static void Use(bool hold)
        {
            Interactable i = Target<Interactable>(out string what);
            if (i != null && !i.Interact(Me, hold, false)) Say("Nothing happens (" + what + ")");
        }

        static void UseItem(string[] a)
        {
            string name = Arg(a, 0);
            ItemDrop.ItemData item = Me.GetInventory().GetAllItems().FirstOrDefault(it => it.m_dropPrefab && it.m_dropPrefab.name == name);
            if (item == null) { Say("You have no " + name); return; }
            Interactable i = Target<Interactable>(out string what);
            if (i != null && !i.UseItem(Me, item)) Say("Nothing happens (" + what + ")");
        }

        static string Describe(Piece p) => Utils.GetPrefabName(p.gameObject) + " \"" + Localization.instance.Localize(p.m_name) + "\": "
            + string.Join(", ", p.m_resources.Select(r => Utils.GetPrefabName(r.m_resItem.gameObject) + " x" + r.m_amount))
            + (p.m_craftingStation ? "; station " + p.m_craftingStation.m_name : "");

        static void Build(string[] a)
        {
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            PieceTable table = hammer ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            var pieces = table ? table.m_pieces.Where(go => go).Select(go => go.GetComponent<Piece>()).Where(p => p).ToList() : new List<Piece>();
            if (a.Length == 0)
            {
                foreach (var group in pieces.GroupBy(p => p.m_category))
                {
                    Say("[" + group.Key + "]");
                    foreach (Piece p in group) Say("  " + Describe(p));
                }
                return;
            }
            Piece piece = pieces.FirstOrDefault(p => Utils.GetPrefabName(p.gameObject).Equals(a[0], StringComparison.OrdinalIgnoreCase))
                ?? pieces.FirstOrDefault(p => Localization.instance.Localize(p.m_name).Equals(string.Join(" ", a), StringComparison.OrdinalIgnoreCase));
            if (!piece) { Say("No such piece on the hammer: " + string.Join(" ", a)); return; }
            Me.SetSelectedPiece(piece);
            Say("Selected " + Describe(piece));
        }

        static void Place()
        {
            Piece piece = Me.InPlaceMode() ? Me.GetSelectedPiece() : null;
            if (!piece) { Say("No piece selected (build PIECE)"); return; }
            Transform cam = GameCamera.instance.transform;
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, LayerMask.GetMask("terrain")))
            {
                Say("Aim at the ground to place");
                return;
            }
            if (piece.m_noInWater && hit.point.y < ZoneSystem.instance.m_waterLevel) { Say("Can't place in water"); return; }
            Inventory inv = Me.GetInventory();
            foreach (Piece.Requirement r in piece.m_resources)
            {
                string item = Utils.GetPrefabName(r.m_resItem.gameObject);
                if (inv.CountItems(item) < r.m_amount) { Say("Missing " + item + " x" + r.m_amount + " (you have " + inv.CountItems(item) + ")"); return; }
            }
            foreach (Piece.Requirement r in piece.m_resources) inv.RemoveItem(Utils.GetPrefabName(r.m_resItem.gameObject), r.m_amount);
            Vector3 face = Me.transform.forward;
            face.y = 0f;
            Quaternion rot = face.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(face.normalized, Vector3.up) : Quaternion.identity;
            GameObject placed = Object.Instantiate(piece.gameObject, hit.point, rot);
            placed.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
            Me.SetSelectedPiece(null);   // the hammer is put away: marking and the other keys work again
            Say("Placed " + Localization.instance.Localize(piece.m_name) + " at " + V(hit.point) + "; place mode off");
        }

        static void Nearby(string[] a)
        {
            float range = a.Length > 0 ? F(a, 0) : 10f;
            Vector3 me = Me.transform.position;
            int terrain = LayerMask.NameToLayer("terrain");
            var roots = new HashSet<GameObject>();
            foreach (ZNetView v in ZNetScene.instance.Instances) if (v) roots.Add(v.gameObject);
            foreach (Collider c in Object.FindObjectsOfType<Collider>()) roots.Add(c.transform.root.gameObject);
            var found = roots.Where(go => go && go != Me.gameObject && go.layer != terrain && go.activeInHierarchy
                    && Vector3.Distance(go.transform.position, me) <= range)
                .OrderBy(go => Vector3.Distance(go.transform.position, me)).ToList();
            if (found.Count == 0) { Say("Nothing within " + Num(range) + " m"); return; }
            foreach (GameObject go in found)
            {
                string text = go.GetComponent<Hoverable>()?.GetHoverText() ?? "";
                ItemDrop item = go.GetComponent<ItemDrop>();
                Say(go.name + (item ? " x" + item.m_itemData.m_stack : "") + " " + V(go.transform.position) + " " + Num(Vector3.Distance(go.transform.position, me)) + " m"
                    + (text.Length > 0 ? " \"" + Localization.instance.Localize(text).Replace("\n", " | ") + "\"" : ""));
                foreach (Transform child in Children(go.transform))
                    Say("  - " + Part(child) + (child.childCount > 0 ? ": " + string.Join(", ", Children(child).Select(Part)) : ""));
            }
        }

        static IEnumerable<Transform> Children(Transform t) => Enumerable.Range(0, t.childCount).Select(t.GetChild);

        static string Part(Transform t)
        {
            string text = t.name + (t.gameObject.activeSelf ? " on" : " off");
            Renderer r = t.GetComponent<Renderer>();
            if (r && r.sharedMaterial)
            {
                Color c = r.sharedMaterial.color;
                text += string.Format(" #{0:X2}{1:X2}{2:X2}", (int)(Mathf.Clamp01(c.r) * 255), (int)(Mathf.Clamp01(c.g) * 255), (int)(Mathf.Clamp01(c.b) * 255));
                if (!r.enabled) text += " hidden";
            }
            return text;
        }
    }
}
