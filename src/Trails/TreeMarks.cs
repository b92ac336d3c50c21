using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using ValheimPathfinder.Core;

namespace ValheimPathfinder.Trails
{
    /// <summary>
    /// Mark a tree (or a rock) with an up-to-3-stripe marking made from a
    /// material in your inventory. The mark is real world state: stripes are
    /// stored on the object's ZDO ("pf_marks"), every client rebuilds them when
    /// the object loads, and they share the object's lifetime. Coal, bone,
    /// three mushrooms, dandelion and thistle can be used.
    /// </summary>
    internal static class TreeMarks
    {
        /// <summary>
        /// One placed stripe as stored in the ZDO. Row groups stripes that were added beside one
        /// another; a fresh click opens a new row.
        /// </summary>
        private struct Stripe
        {
            public int Mat;            // index into s_materials
            public Vector3 LocalPos;   // hit point, in the hit object's space
            public Vector3 LocalNormal;
            public int Row;
        }

        private class MarkMaterial
        {
            public string Prefab;
            public string Label;
            public Color Color;
        }

        /// <summary>
        /// A stripe stores its index into this array, not the prefab name, so reordering or
        /// removing entries changes the colour of marks already in the world. Refresh clamps
        /// indices that fall outside the array.
        /// </summary>
        private static readonly MarkMaterial[] s_materials =
        {
            new MarkMaterial { Prefab = "Coal",           Label = "coal (black)",          Color = new Color(0.06f, 0.06f, 0.06f) },
            new MarkMaterial { Prefab = "BoneFragments",  Label = "bone (white)",          Color = new Color(0.92f, 0.90f, 0.85f) },
            new MarkMaterial { Prefab = "Mushroom",       Label = "red mushroom (red)",    Color = new Color(0.75f, 0.10f, 0.08f) },
            new MarkMaterial { Prefab = "MushroomYellow", Label = "yellow mushroom (yellow)", Color = new Color(0.90f, 0.75f, 0.10f) },
            new MarkMaterial { Prefab = "MushroomBlue",   Label = "blue mushroom (blue)",  Color = new Color(0.15f, 0.35f, 0.85f) },
            new MarkMaterial { Prefab = "Dandelion",      Label = "dandelion (yellow)",    Color = new Color(1.00f, 0.85f, 0.20f) },
            new MarkMaterial { Prefab = "Thistle",        Label = "thistle (purple)",      Color = new Color(0.50f, 0.20f, 0.60f) },
        };

        /// <summary>
        /// Also bounds FindSlotRight, which probes MaxStripes + 1 times.
        /// </summary>
        private const int MaxStripes = 3;
        private const float StripeWidth = 0.07f;
        private const float StripeHeight = 0.30f;
        private const float StripePitch = 0.085f;   // spacing between adjacent stripes
        private const float MaxDistance = 3.5f;
        /// <summary>
        /// ZDO key for the serialized stripes; changing the string orphans every existing mark.
        /// ChildName is the same text but names the visual holder object, which Refresh finds by
        /// name.
        /// </summary>
        public static readonly int s_marks = "pf_marks".GetStableHashCode();
        private const string RpcName = "PF_MarkChanged";
        private const string ChildName = "pf_marks";

        private static ZRoutedRpc s_rpcFor;         // the ZRoutedRpc instance we registered on

        /// <summary>
        /// Not reset when the selected material runs out, so marking falls back to the first
        /// carried material and returns to the selection once it is restocked.
        /// </summary>
        private static int s_selected = -1;        // -1 = first material found, in inventory order

        /// <summary>
        /// Keeps the frame on which chat loses focus counted as typing, so a key press that ends
        /// chat input cannot also mark or cycle.
        /// </summary>
        private static bool s_chatFocusedLastFrame;
        private static float s_nextTipCheck;

        /// <summary>Number of marks the player has made, kept in the player's custom
        /// data; the material-cycling hint is shown for the first few.</summary>
        private const string MarksMadeKey = "pf_marksMade";
        private const int HintedMarks = 3;

        /// <summary>
        /// First stack whose drop prefab matches; null when none is carried.
        /// </summary>
        private static ItemDrop.ItemData Find(Player player, MarkMaterial mat)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_dropPrefab && item.m_dropPrefab.name == mat.Prefab)
                    return item;
            return null;
        }

        /// <summary>The mark material that would be used right now (inventory order), or null.</summary>
        private static ItemDrop.ItemData FirstCarried(Player player, out int matIdx)
        {
            // matIdx stays -1 and null is returned when nothing matches. Inventory order is top
            // row first, then leftmost column: grid (3,0) beats (0,1).
            matIdx = -1;
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!item.m_dropPrefab) continue;
                int m = Array.FindIndex(s_materials, mat => mat.Prefab == item.m_dropPrefab.name);
                if (m >= 0 && (best == null || item.m_gridPos.y < best.m_gridPos.y
                    || (item.m_gridPos.y == best.m_gridPos.y && item.m_gridPos.x < best.m_gridPos.x)))
                { best = item; matIdx = m; }
            }
            return best;
        }

        public static void UpdateInput()
        {
            // Registered before the early returns so peers' mark updates are still applied while
            // marking is disabled or there is no local player.
            RegisterRpc();
            bool chatFocused = Chat.instance && Chat.instance.HasFocus();
            bool typing = chatFocused || s_chatFocusedLastFrame;
            s_chatFocusedLastFrame = chatFocused;
            Player player = Player.m_localPlayer;
            if (!player || !PfConfig.MarksEnabled.Value) return;

            if (Time.time >= s_nextTipCheck)
            {
                // Checked at most every 3 s because FirstCarried walks the whole inventory.
                s_nextTipCheck = Time.time + 3f;
                if (!player.HaveSeenTutorial(RavenTips.Marking)
                    && FirstCarried(player, out _) != null)
                    RavenTips.Show(RavenTips.Marking);
            }

            if (typing || BlockedByUi(player)) return;
            // Cycling returns at once, so one frame never both cycles and marks.
            if (PfConfig.CycleMarkKey.Value.IsDown()) { Cycle(player); return; }
            if (PfConfig.MarkKey.Value.IsDown()) TryMark(player);
        }

        /// <summary>Don't fight other UIs and don't pop up while the player is dead or posing.</summary>
        private static bool BlockedByUi(Player player) =>
            InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()
            || TextInput.IsVisible() || Console.IsVisible() || StoreGui.IsVisible()
            || player.InPlaceMode() || player.IsDead() || player.InCutscene() || player.IsTeleporting();

        private static void Cycle(Player player)
        {
            // Select the next material in the fixed coal -> bone -> red -> yellow
            // -> blue -> dandelion -> thistle order that is actually carried, wrapping
            // to the first carried material once past the last one.
            for (int i = s_selected + 1; i < s_materials.Length; i++)
                if (Find(player, s_materials[i]) != null)
                {
                    s_selected = i;
                    player.Message(MessageHud.MessageType.TopLeft, "Marking with " + s_materials[i].Label);
                    return;
                }
            // A further press starts again from coal (index 0).
            s_selected = -1;   // wrap: back to "first material in inventory order"
            ItemDrop.ItemData firstCarried = FirstCarried(player, out int carriedIdx);
            player.Message(MessageHud.MessageType.TopLeft,
                firstCarried != null ? "Marking with the first material in your inventory (now " + s_materials[carriedIdx].Label + ")" : "Marking with the first material in your inventory");
        }

        private static void TryMark(Player player)
        {
            Transform camTransform = GameCamera.instance ? GameCamera.instance.transform : null;
            if (!camTransform) return;
            int layerMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain");
            // The ray starts at the camera, which may sit some way behind the player, so it is
            // cast long and the reach limit is measured from the player's eye instead. A hit 6 m
            // from the camera but 3 m from the eye is allowed.
            if (!Physics.Raycast(camTransform.position, camTransform.forward, out RaycastHit hit, 50f, layerMask)) return;
            if (Vector3.Distance(player.m_eye.position, hit.point) > MaxDistance) return;

            ZNetView nview = FindMarkable(hit.collider);
            // Only objects with a valid network view can carry marks, since the stripes live on
            // their ZDO.
            if (!nview || !nview.IsValid()) return;

            // mat and item must stay paired: when falling back, FirstCarried overwrites mat with
            // the index of the item it returns.
            int mat = s_selected;
            ItemDrop.ItemData item = s_selected >= 0 ? Find(player, s_materials[s_selected]) : null;
            if (item == null)   // first-found mode, or the selected one has run out
                item = FirstCarried(player, out mat);
            if (item == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    "You need coal, bone, a mushroom, a dandelion or a thistle to make a mark.");
                return;
            }
            // The item is consumed only after the stripe is saved; a refused stripe costs nothing.
            if (!AddStripe(nview, mat, hit, camTransform.right))
            {
                player.Message(MessageHud.MessageType.Center, "No room for another stripe there.");
                return;
            }

            player.GetInventory().RemoveItem(item, 1);
            // Hint line under the message for the first few marks only.
            player.m_customData.TryGetValue(MarksMadeKey, out string marksMade);
            // A missing or unparsable counter reads as 0. The old value decides the hint, so marks
            // 1 to 3 show it (marksSoFar 0, 1, 2).
            int.TryParse(marksMade, out int marksSoFar);
            player.m_customData[MarksMadeKey] = (marksSoFar + 1).ToString(CultureInfo.InvariantCulture);
            string shortcutHint = marksSoFar < HintedMarks
                ? ". Shift + right mouse changes the material" : "";
            player.Message(MessageHud.MessageType.TopLeft,
                "Marked with " + s_materials[mat].Label + shortcutHint);
        }

        /// <summary>
        /// Resolve a collider to a "markable" - TreeBase / MineRock5 / MineRock /
        /// a tree-type or rock/stone-named Destructible - and returns its ZNetView.
        /// The marks live on that ZNetView's ZDO via pf_marks and are rebuilt as
        /// child GameObjects by Refresh().
        /// </summary>
        private static ZNetView FindMarkable(Component col)
        {
            // Tried in this order; a Destructible is accepted only as the last resort, and only
            // when tree-type or named like a rock or stone.
            Component root = col.GetComponentInParent<TreeBase>();
            if (!root) root = col.GetComponentInParent<MineRock5>();
            if (!root) root = col.GetComponentInParent<MineRock>();
            if (!root)
            {
                Destructible d = col.GetComponentInParent<Destructible>();
                if (d && (d.m_destructibleType == DestructibleType.Tree
                       || d.name.ToLowerInvariant().Contains("rock")
                       || d.name.ToLowerInvariant().Contains("stone")))
                    root = d;
            }
            // Null when nothing markable is found. The network view may sit on the root or on one
            // of its parents.
            return root ? root.GetComponentInParent<ZNetView>() : null;
        }

        // ---------- stripe storage ----------

        /// <summary>
        /// Add a stripe at the hit point. Clicking an existing stripe places the
        /// new one beside it, in the same row; beyond 3 stripes the oldest is dropped.
        /// </summary>
        private static bool AddStripe(ZNetView nview, int mat, RaycastHit hit, Vector3 viewRight)
        {
            Transform root = nview.transform;
            // Always read back from the ZDO, so stripes added by another player since the last
            // refresh are kept.
            List<Stripe> stripes = Parse(nview.GetZDO().GetString(s_marks, ""));
            Vector3 point = hit.point;
            Vector3 normal = hit.normal;
            int row = 0;
            // A fresh click gets a row above every existing one: rows {0, 0, 1} give row 2, and no
            // stripes give row 0.
            foreach (Stripe s in stripes) row = Mathf.Max(row, s.Row + 1);

            int clicked = ClickedStripe(stripes, root, point, viewRight);
            if (clicked >= 0)
            {
                // Targeting a marked stripe: take its row, and at the cap drop a
                // stripe from another row to make room.
                Stripe clickedStripe = stripes[clicked];
                row = clickedStripe.Row;
                if (stripes.Count >= MaxStripes)
                {
                    // The oldest stripe of another row is the one dropped.
                    int otherRow = stripes.FindIndex(s => s.Row != row);
                    if (otherRow < 0)
                    {                                 // all in the clicked row: recolour the oldest
                        // The recoloured stripe keeps its place on the object but moves to the end
                        // of the list, so the next recolour takes the next-oldest.
                        Stripe evicted = stripes[0];
                        stripes.RemoveAt(0);
                        evicted.Mat = mat;
                        stripes.Add(evicted);
                        return Save(nview, stripes);
                    }
                    // Only the in-memory list changes here; if no slot is found below, nothing is
                    // saved and the stored marks stay as they were. clickedStripe was copied before
                    // the removal, so shifted indices do not matter.
                    stripes.RemoveAt(otherRow);
                }
                // The search starts from the clicked stripe's centre rather than the hit point, so
                // the new stripe lines up with it.
                Vector3 clickedWorldPos = root.TransformPoint(clickedStripe.LocalPos);
                Vector3 clickedWorldNormal = root.TransformDirection(clickedStripe.LocalNormal).normalized;
                // Offset sideways to the next free slot beside the clicked stripe (up to 4 tries).
                if (!FindSlotRight(stripes, root, hit.collider, clickedWorldPos, clickedWorldNormal, viewRight, out point, out normal))
                    return false;
            }

            // Stored in the object's local space so every client places it on the object wherever
            // that instance sits.
            stripes.Add(new Stripe
            {
                Mat = mat,
                LocalPos = root.InverseTransformPoint(point),
                LocalNormal = root.InverseTransformDirection(normal).normalized,
                Row = row,
            });
            while (stripes.Count > MaxStripes) stripes.RemoveAt(0);
            // A fresh stripe on a full object has pushed out the oldest (index 0) just above.
            return Save(nview, stripes);
        }

        /// <summary>Which stripe, if any, the ray point is over (tested along the stripe's own right/up axes).</summary>
        private static int ClickedStripe(List<Stripe> stripes, Transform root, Vector3 point, Vector3 viewRight)
        {
            // Newest first, so where stripes overlap the most recent one wins.
            for (int i = stripes.Count - 1; i >= 0; i--)
            {
                Vector3 center = root.TransformPoint(stripes[i].LocalPos);
                Vector3 n = root.TransformDirection(stripes[i].LocalNormal).normalized;
                Vector3 d = point - center;
                // Tolerances: 0.0525 m sideways from the centre (1.5 times the 0.035 m half-width)
                // and 0.15 m up or down, the half-height.
                if (Mathf.Abs(Vector3.Dot(d, RightOf(n, viewRight))) <= StripeWidth * 0.75f
                    && Mathf.Abs(Vector3.Dot(d, StripeUp(n))) <= StripeHeight * 0.5f)
                    return i;
            }
            return -1;
        }

        private static bool Save(ZNetView nview, List<Stripe> stripes)
        {
            nview.ClaimOwnership();
            nview.GetZDO().Set(s_marks, Serialize(stripes));
            Refresh(nview);
            // Broadcast so peers rebuild the visuals right away.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, nview.GetZDO().m_uid);
            return true;
        }

        /// <summary>
        /// Find a spot offset sideways along the stripe's surface past all existing stripes.
        /// Raycasts on the hit collider as it curves around, with up to four probes.
        /// </summary>
        private static bool FindSlotRight(List<Stripe> stripes, Transform root, Collider col, Vector3 p, Vector3 n, Vector3 viewRight,
            out Vector3 point, out Vector3 normal)
        {
            Vector3 op = p;
            Vector3 on = n;
            // attempt runs from 0 to MaxStripes inclusive: four probes, each 0.085 m further
            // along, so at most about 0.34 m from the clicked stripe.
            for (int attempt = 0; attempt <= MaxStripes; attempt++)
            {
                op += RightOf(on, viewRight) * StripePitch;
                // Probing along the horizontal part of the normal keeps the probe ray level; on
                // near-flat tops, where that part is shorter than 0.1, the normal itself is used.
                Vector3 flatNormal = Vector3.ProjectOnPlane(on, Vector3.up);
                flatNormal = flatNormal.sqrMagnitude < 0.01f ? on : flatNormal.normalized;
                // Keeps the clicked stripe's height p.y so the row stays level, and starts 0.3 m
                // out from the surface. The ray reaches 0.6 m back and tests only the clicked
                // collider.
                Vector3 start = new Vector3(op.x, p.y, op.z) + flatNormal * StripeHeight;
                // A miss means the row has run off the object's edge, so no further probe is made.
                if (!col.Raycast(new Ray(start, -flatNormal), out RaycastHit h, StripeHeight * 2f)) break;
                // Following each hit keeps later steps on a curved trunk.
                op = h.point;
                on = h.normal;
                // A probe counts as occupied within 0.07 m (one stripe width) of any stripe
                // centre.
                if (!Occupied(stripes, root, op)) { point = op; normal = on; return true; }
            }
            // Out values must be set; callers treat false as no room.
            point = p;
            normal = n;
            return false;
        }

        /// <summary>Sideways along the surface - horizontal where possible - pointing to the viewer's right.</summary>
        private static Vector3 RightOf(Vector3 normal, Vector3 viewRight)
        {
            // A near-horizontal surface (horizontal part of the normal shorter than 0.1) has no
            // level tangent, so the view's right is flattened onto the surface instead.
            Vector3 flat = Vector3.ProjectOnPlane(normal, Vector3.up);
            Vector3 right = flat.sqrMagnitude < 0.01f
                ? Vector3.ProjectOnPlane(viewRight, normal)
                : Vector3.Cross(Vector3.up, flat);
            right.Normalize();
            // Flipped toward the viewer's right so a row always grows to the right as seen by
            // whoever adds to it.
            return Vector3.Dot(right, viewRight) < 0f ? -right : right;
        }

        private static bool Occupied(List<Stripe> stripes, Transform root, Vector3 point)
        {
            foreach (Stripe s in stripes)
                if (Vector3.Distance(root.TransformPoint(s.LocalPos), point) < StripeWidth)
                    return true;
            return false;
        }

        /// <summary>A vertical direction lying in the mark's plane (falls back to world forward projected onto it).</summary>
        private static Vector3 StripeUp(Vector3 normal)
        {
            // Near-horizontal surfaces have no up direction in their plane, so world forward is
            // projected instead.
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, normal);
            return up.sqrMagnitude < 0.01f ? Vector3.ProjectOnPlane(Vector3.forward, normal).normalized : up.normalized;
        }

        // ---------- visuals ----------

        /// <summary>ZRoutedRpc is recreated per session, so register again whenever the instance changes.</summary>
        private static void RegisterRpc()
        {
            // Skips when already registered on this instance, so the handler is never added twice.
            if (ZRoutedRpc.instance == null || s_rpcFor == ZRoutedRpc.instance) return;
            s_rpcFor = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZDOID>(RpcName, (_, id) =>
            {
                // Objects not loaded on this client are ignored; OnObjectAwake rebuilds them when
                // they stream in.
                GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
                ZNetView nv = go ? go.GetComponent<ZNetView>() : null;
                if (nv) Refresh(nv);
            });
        }

        /// <summary>Rebuild the object's marking children from its ZDO stripe data.</summary>
        public static void Refresh(ZNetView nview)
        {
            if (!nview || !nview.IsValid()) return;
            Transform root = nview.transform;
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform child = root.GetChild(i);
                if (child.name != ChildName) continue;
                // Destroy takes effect only at the end of the frame, so the child is hidden at
                // once and renamed so a second Refresh in the same frame does not treat it as the
                // live holder.
                child.name = "pf_marks_removed";
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            List<Stripe> stripes = Parse(nview.GetZDO().GetString(s_marks, ""));
            // With no stripes no holder is created, so an emptied mark leaves no child.
            if (stripes.Count == 0) return;

            GameObject holder = new GameObject(ChildName);
            holder.transform.SetParent(root, false);
            // World sizes are divided by the object's scale so a stripe measures 0.07 x 0.30 x
            // 0.015 m on any tree. At scale 2 the local width becomes 0.035.
            Vector3 scale = root.lossyScale;
            foreach (Stripe s in stripes)
            {
                Vector3 normal = root.TransformDirection(s.LocalNormal).normalized;
                // The centre sits 12 mm out and the cube is 15 mm thick, so its back face stays
                // 4.5 mm clear of the surface.
                Vector3 position = root.TransformPoint(s.LocalPos) + normal * 0.012f;   // lift off the wood
                // The cube's thin z axis faces into the surface and its long y axis runs along
                // StripeUp.
                Quaternion rotation = Quaternion.LookRotation(-normal, StripeUp(normal));
                // Clamped so indices outside s_materials from stored data still draw instead of
                // throwing.
                int matIdx = Mathf.Clamp(s.Mat, 0, s_materials.Length - 1);
                GameObject part = Visuals.Part(holder.transform, PrimitiveType.Cube, Vector3.zero, Vector3.one,
                    Quaternion.identity, s_materials[matIdx].Color, false);
                // Placed in world space after creation, so the holder's own transform does not
                // shift the stripe.
                part.transform.position = position;
                part.transform.rotation = rotation;
                part.transform.localScale = new Vector3(StripeWidth / scale.x, StripeHeight / scale.y, 0.015f / scale.z);
            }
        }

        // ---------- ZDO serialization ("mat,x,y,z,nx,ny,nz[,row];...") ----------

        private static List<Stripe> Parse(string data)
        {
            List<Stripe> list = new List<Stripe>();
            if (string.IsNullOrEmpty(data)) return list;
            foreach (string entry in data.Split(';'))
            {
                string[] f = entry.Split(',');
                // Entries without exactly 7 or 8 fields are dropped, as are those with any
                // unreadable number. One bad entry does not spoil the rest.
                if (f.Length != 7 && f.Length != 8) continue;
                float[] v = new float[6];
                bool ok = int.TryParse(f[0], out int mat);
                for (int i = 0; i < 6 && ok; i++)
                    ok = float.TryParse(f[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
                // The row field is optional; entries without it get row 0.
                if (ok)
                {
                    int row = 0;
                    // An unreadable row becomes 0, since int.TryParse zeroes its output on
                    // failure.
                    if (f.Length == 8) int.TryParse(f[7], out row);
                    list.Add(new Stripe
                    {
                        Mat = mat,
                        LocalPos = new Vector3(v[0], v[1], v[2]),
                        LocalNormal = new Vector3(v[3], v[4], v[5]),
                        Row = row,
                    });
                }
            }
            return list;
        }

        private static string Serialize(List<Stripe> stripes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Stripe s in stripes)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(s.Mat.ToString(CultureInfo.InvariantCulture));
                foreach (float x in new float[] { s.LocalPos.x, s.LocalPos.y, s.LocalPos.z, s.LocalNormal.x, s.LocalNormal.y, s.LocalNormal.z })
                    sb.Append(',').Append(x.ToString("0.###", CultureInfo.InvariantCulture));
                // The row is always written, so new data has 8 fields.
                sb.Append(',').Append(s.Row.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static void OnObjectAwake(Component c)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            // Objects without marks are skipped, so no holder is created for unmarked trees and
            // rocks. The network view must be on the same object as the patched component.
            if (nv && nv.IsValid() && !string.IsNullOrEmpty(nv.GetZDO().GetString(s_marks, ""))) Refresh(nv);
        }
    }

    /// <summary>Rebuild a mark's visuals when its world object appears (trees /
    /// rocks stream in/out with the ZNetView).</summary>
    [HarmonyPatch]
    internal static class MarkablePatches
    {
        /// <summary>
        /// Each postfix runs after the game's own setup method as the object streams in.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(TreeBase), "Awake")]
        private static void Tree(TreeBase __instance) => TreeMarks.OnObjectAwake(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(MineRock5), "Awake")]
        private static void Rock5(MineRock5 __instance) => TreeMarks.OnObjectAwake(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(MineRock), "Start")]
        private static void Rock(MineRock __instance) => TreeMarks.OnObjectAwake(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(Destructible), "Awake")]
        private static void DestructibleAwake(Destructible __instance) => TreeMarks.OnObjectAwake(__instance);
    }
}
