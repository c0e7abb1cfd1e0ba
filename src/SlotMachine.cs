/*
 * Turns a game vending machine into a slot machine with at most three reels and a lever that the
 * player drags down. Setup builds the prize pool and per-prize win chances, takes over the top-row
 * button displays as reels, strips the buy buttons and builds the lever. It sets ready last, and
 * Update does nothing until then. Each frame Update moves the lever toward where the player aims,
 * and crossing the trigger angle calls Pull. Pull charges the spin, rolls the outcome and starts
 * the Spin coroutine, which animates the ReelViews, lands the result and dispenses any prize. The
 * flags ready, spinning and paid gate repeated pulls and the refund in OnDisable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace VelraRa
{
    /// <summary>
    /// GrabLever and ReleaseLever are the public way to drive the lever, and Spinning reports
    /// whether a spin coroutine is running.
    /// </summary>
    public class SlotMachine : MonoBehaviour
    {
        // Lever geometry: the pivot arm swings up to PullAngle degrees and the
        // pull registers once it crosses TriggerFraction of that travel.
        private const float PullAngle = 80f;
        /// <summary>
        /// The pull fires at 80 × 0.92 = 73.6 degrees, a little short of full travel.
        /// </summary>
        private const float TriggerFraction = 0.92f;
        /// <summary>
        /// These are reel symbols per second at full speed, since Spin adds speed × dt to Roll and
        /// one unit of Roll is one symbol; at 9, a symbol passes about every 0.11 s.
        /// </summary>
        private const float ReelSpeed = 9f;
        /// <summary>
        /// This is the number of seconds a reel spends in its settle bounce after landing.
        /// </summary>
        private const float BounceTime = 0.2f;
        /// <summary>
        /// Harmony field refs read the vending machine's private dead and isBlocked flags without a
        /// reflection lookup on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<ENV_VendingMachine, bool> DeadRef =
            AccessTools.FieldRefAccess<ENV_VendingMachine, bool>("dead");
        private static readonly AccessTools.FieldRef<ENV_VendingMachine, bool> BlockedRef =
            AccessTools.FieldRefAccess<ENV_VendingMachine, bool>("isBlocked");

        private ENV_VendingMachine vm;
        private UT_AudioClipHandler sounds;
        /// <summary>
        /// Prizes that can be won, in the same order as chances; index 0 also stands in as the
        /// payout for an empty symbol.
        /// </summary>
        private List<ENV_VendingMachine.Purchase> pool;
        /// <summary>
        /// This is the win probability per pool index, and LogOddsTable sums it as the chance of
        /// any win.
        /// </summary>
        private float[] chances;
        private ENV_VendingMachine.VendingButton[] reels;
        /// <summary>
        /// There is one Purchase per reel, and Update reassigns it whenever anything else swaps the
        /// reel's purchase.
        /// </summary>
        private ENV_VendingMachine.Purchase[] fakes;
        private ReelView[] views;
        /// <summary>
        /// This is the resting sprite per reel, which may be null for an empty symbol.
        /// </summary>
        private Sprite[] shown;
        private Transform handleMount;
        private Transform handlePivot;
        private float leverLength;
        private float armOffset;
        private bool held;
        /// <summary>
        /// This is the lever rotation in degrees about the mount's x axis, running from 0 at rest
        /// up to PullAngle.
        /// </summary>
        private float leverAngle;
        private float lastClickAngle;
        private float grabRadius;
        /// <summary>
        /// This is cleared when a pull fires and set again once the lever falls back to 16 degrees
        /// or less.
        /// </summary>
        private bool leverArmed = true;
        private bool ready;
        private bool spinning;
        /// <summary>
        /// This holds the roaches charged for the spin in progress, or 0, and is refunded if the
        /// component is disabled mid-spin.
        /// </summary>
        private int paid;

        /// <summary>
        /// This is a one-shot flag that the next Pull consumes to force a big prize.
        /// </summary>
        internal static bool ForceJackpot;

        // Effects need to copy this machine's surface, so keep what Setup resolved.
        private Material spriteMaterial;
        private Vector3 reelCenter;
        private Vector3 frontDir;
        private Vector3 upDir;

        public bool Spinning => spinning;

        // Roaches paid for an interrupted spin go back into the wallet.
        private void OnDisable()
        {
            // Disabling stops the spin coroutine, so a paid spin that cannot finish is refunded
            // here.
            if (spinning && paid > 0)
                CL_GameManager.AddRoaches(paid, false);
            paid = 0;
            spinning = false;
            held = false;
            leverAngle = 0f;
            lastClickAngle = 0f;
            leverArmed = true;
            if (handlePivot != null)
                handlePivot.localRotation = Quaternion.identity;
            // A stopped spin can leave reels mid-scroll, so a machine that finished Setup shows a
            // fresh losing combination.
            if (ready)
                ShowIdleReels();
        }

        // The base game rolls a fresh random prize into each button every time
        // its display is pressed; here the reels belong to the machine.
        private void Update()
        {
            // Nothing runs before Setup has succeeded, because the arrays below are only filled
            // there.
            if (!ready) return;
            UpdateLever();
            // If anything replaced a reel's purchase, the reel's own fake Purchase is put back and
            // kept available.
            for (int i = 0; i < reels.Length; i++)
                if (reels[i].purchase != fakes[i])
                {
                    reels[i].purchase = fakes[i];
                    reels[i].available = true;
                    if (reels[i].text != null)
                        reels[i].text.text = "";
                }

            // While spinning, the coroutine owns the views' tint and sprites.
            if (spinning) return;
            bool down = DeadRef.Invoke(vm) || BlockedRef.Invoke(vm);
            // For example, with a SpinCost of 3 and 2 roaches the reels take unaffordableColor; a
            // dead or blocked machine takes it too and shows the destroyed sprite.
            var tint = down || CL_GameManager.GetRoaches(false) < Plugin.SpinCost.Value
                ? vm.unaffordableColor : vm.availableColor;
            for (int i = 0; i < views.Length; i++)
            {
                views[i].Tint = tint;
                views[i].Pulse = 1f;
                views[i].Show(down ? vm.destroyedButtonSprite : shown[i]);
            }
        }

        /// <summary>
        /// This returns false before anything on the machine itself is changed when there is no
        /// prize pool or no usable display, so the caller can leave it as a vending machine.
        /// </summary>
        internal bool Setup(ENV_VendingMachine machine, MachineFrame frame,
            Vector3 outward, ENV_VendingMachine poolSource, bool isCopy)
        {
            vm = machine;
            if (vm == null) return false;

            sounds = GetComponent<UT_AudioClipHandler>();
            // The pool comes from poolSource when it has a purchase list, otherwise from this
            // machine.
            var source = poolSource != null && poolSource.purchaseList != null ? poolSource : vm;
            pool = SlotSpawner.BuildPool(source);
            if (pool.Count == 0)
            {
                Plugin.Log.LogInfo($"'{name}' has no winnable items; it stays a vending machine.");
                return false;
            }
            // This uses the same filter as SetupReels, so SetupReels can rely on at least one
            // display when taking its maximum.
            bool hasDisplays = vm.buttons.Any(b => b != null && b.sprite != null && b.text != null);
            if (!hasDisplays)
            {
                Plugin.Log.LogWarning($"'{name}' has no usable button displays; it stays a vending machine.");
                return false;
            }
            // The resulting chances line up with the pool by index, and jackpot weight goes to the
            // prizes that IsBig marks.
            chances = Odds.WithJackpot(
                pool.Select(p => p.price).ToList(),
                pool.Select(IsBig).ToList(),
                Plugin.SpinCost.Value,
                Plugin.ReturnToPlayer.Value,
                Plugin.MaxWinChance.Value,
                Plugin.JackpotChance.Value);

            frontDir = frame.front;
            upDir = frame.up;

            // The prize pool is the very list it will vend, so the machine is
            // still what vanilla expects minus the random roll.
            if (source != vm)
                vm.purchaseList = new List<ENV_VendingMachine.Purchase>(source.purchaseList);
            vm.randomGeneration = false;
            if (isCopy)
                vm.vendorId = "";

            // This is read before Tint, which switches renderers to per-renderer material
            // instances, so the handle clones the untinted material.
            var bodyMaterial = FindBodyMaterial();
            SetupReels(frame);
            int interactLayer = DisablePurchaseButtons();
            if (isCopy)
                FixLighting();
            Tint();
            BuildHandle(frame, outward, ResolveInteractLayer(interactLayer), bodyMaterial);
            // ready is set only after everything is built, so Update and OnDisable never touch a
            // half-built machine.
            ready = true;
            ShowIdleReels();
            if (Plugin.LogOdds.Value) LogOddsTable();
            return true;
        }

        // Every button that buys from the machine loses its colliders and its
        // CL_Button, so pressing a display prize does nothing. Returns the layer
        // of the first such button, or -1.
        private int DisablePurchaseButtons()
        {
            int layer = -1;
            foreach (var clButton in GetComponentsInChildren<CL_Button>(true))
            {
                bool buys = false;
                // Only listeners wired as persistent events are checked; a button counts as buying
                // when any of them targets an ENV_VendingMachine's Buy.
                if (clButton.activeEvent != null)
                    for (int i = 0; i < clButton.activeEvent.GetPersistentEventCount(); i++)
                        if (clButton.activeEvent.GetPersistentTarget(i) is ENV_VendingMachine
                            && clButton.activeEvent.GetPersistentMethodName(i) == nameof(ENV_VendingMachine.Buy))
                        {
                            buys = true;
                            break;
                        }
                if (!buys) continue;
                if (layer < 0) layer = clButton.gameObject.layer;
                foreach (var collider in clButton.GetComponents<Collider>())
                    collider.enabled = false;
                // Unity delays the Destroy until the end of the frame, which is why the colliders
                // are turned off at once above.
                UnityEngine.Object.Destroy(clButton);
            }
            return layer;
        }

        // The lever handle must be on a layer the player can activate. The
        // player's interact mask decides: the preferred layer is kept only when
        // the mask already covers it, otherwise "Interactable" or the first
        // layer in the mask is used. Without a player the preferred layer stays.
        private static int ResolveInteractLayer(int preferred)
        {
            int layer = preferred >= 0 ? preferred : LayerMask.NameToLayer("Interactable");
            ENT_Player player = null;
            // Any exception from looking up the player is swallowed and treated as no player.
            try { player = ENT_Player.GetPlayer(); } catch { }
            if (player != null)
            {
                int mask = player.interactMask.value;
                // For example, a preferred layer 8 is kept only if bit 256 is set in the mask.
                if (layer < 0 || (mask & (1 << layer)) == 0)
                {
                    int interactable = LayerMask.NameToLayer("Interactable");
                    if (interactable >= 0 && (mask & (1 << interactable)) != 0)
                    {
                        layer = interactable;
                    }
                    else
                    {
                        // Failing Interactable, the lowest layer set in the mask is used.
                        for (int l = 0; l < 32; l++)
                            if ((mask & (1 << l)) != 0) { layer = l; break; }
                    }
                    Plugin.Log.LogInfo(
                        $"Handle uses layer {layer} ({LayerMask.LayerToName(layer)}) from the player's interact mask.");
                }
            }
            // If still unresolved, for example with no preferred layer, no Interactable layer and
            // no player, layer 0 is used.
            return layer >= 0 ? layer : 0;
        }

        private void SetupReels(MachineFrame frame)
        {
            // The top row, left to right as the viewer sees it, becomes the
            // reels; failing three there, the three highest displays are used.
            var withSprite = vm.buttons.Where(b => b != null && b.sprite != null && b.text != null).ToList();
            // Reels are sorted ascending by their projection on -frame.right.
            var right = -frame.right;
            var top = withSprite.Max(b => Vector3.Dot(b.sprite.transform.position, frame.up));
            // Displays within 0.06 of the highest count as the top row; with the top at 1.50, one
            // at 1.46 is included and one at 1.40 is not.
            var column = withSprite
                .Where(b => top - Vector3.Dot(b.sprite.transform.position, frame.up) < 0.06f)
                .OrderBy(b => Vector3.Dot(b.sprite.transform.position, right))
                .ToList();
            // With fewer than three displays in total, fewer reels result, and every later array
            // is sized to that count.
            var usable = column.Count >= 3
                ? column.Take(3).ToList()
                : withSprite.OrderByDescending(b => Vector3.Dot(b.sprite.transform.position, frame.up))
                    .Take(3).OrderBy(b => Vector3.Dot(b.sprite.transform.position, right)).ToList();
            // Every display that is not a reel has its sprite and text hidden.
            foreach (var b in vm.buttons)
                if (b != null && !usable.Contains(b))
                {
                    if (b.sprite != null) b.sprite.enabled = false;
                    if (b.text != null) b.text.enabled = false;
                }

            // ReelView draws over the real one; the real one becomes this
            // stand-in so vanilla's sprite and text writes still find a target.
            var standIn = new GameObject("VelraRa_ButtonStandIn");
            standIn.transform.SetParent(transform, false);
            var hiddenRenderer = standIn.AddComponent<SpriteRenderer>();
            hiddenRenderer.enabled = false;

            // The first prize that has an icon seeds every reel's view.
            var first = pool.Select(SymbolSprite).FirstOrDefault(s => s != null);
            // usable is non-empty because Setup already checked for at least one usable display.
            spriteMaterial = usable[0].sprite.sharedMaterial;
            // This averages the reel positions, and the jackpot effect is placed just in front of
            // that point.
            reelCenter = usable.Aggregate(Vector3.zero, (sum, b) => sum + b.sprite.transform.position) / usable.Count;
            views = new ReelView[usable.Count];
            shown = new Sprite[usable.Count];
            for (int i = 0; i < usable.Count; i++)
            {
                var button = usable[i];
                views[i] = new ReelView(button.sprite, first);
                // The button now points at the hidden renderer, while the ReelView keeps the
                // visible one.
                button.sprite = hiddenRenderer;
                button.available = true;
                // This per-reel fake purchase costs nothing, and SetResting later fills in its
                // icon and payout.
                button.purchase = new ENV_VendingMachine.Purchase
                {
                    name = "velrara-reel", chance = 1f, price = 0, requiredItemTag = "", competitive = true
                };
            }
            reels = usable.ToArray();
            fakes = reels.Select(r => r.purchase).ToArray();
            // The machine's button list is replaced, so only the reels remain in it.
            vm.buttons = reels;
        }

        // A copy made at run time has no valid baked lightmap data, so every
        // mesh renderer except the display text drops its lightmap, stops being
        // static and is lit through light and reflection probes instead.
        private void FixLighting()
        {
            // When LogOdds is on, the lighting state of the first mesh affected is logged, once
            // per machine.
            bool diagLogged = false;
            foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                // Meshes carrying TMP text are left alone.
                if (renderer.GetComponent<TMPro.TMP_Text>() != null) continue;
                if (!diagLogged && Plugin.LogOdds.Value)
                {
                    diagLogged = true;
                    var m = renderer.sharedMaterial;
                    Plugin.Log.LogInfo(
                        $"Lighting before fix on '{renderer.name}': "
                        + $"lightmapIndex={renderer.lightmapIndex}, scaleOffset={renderer.lightmapScaleOffset}, "
                        + $"probes={renderer.lightProbeUsage}, static={renderer.gameObject.isStatic}, "
                        + $"vertexStreams={renderer.additionalVertexStreams != null}, "
                        + $"propertyBlock={renderer.HasPropertyBlock()}, "
                        + $"shader='{(m != null ? m.shader.name : "none")}', "
                        + $"keywords=[{(m != null ? string.Join(",", m.shaderKeywords) : "")}]");
                }
                renderer.gameObject.isStatic = false;
                renderer.lightmapIndex = -1;
                renderer.realtimeLightmapIndex = -1;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
            }
        }

        private void Tint()
        {
            // An unparsable colour or pure white leaves the materials untouched.
            if (!ColorUtility.TryParseHtmlString(Plugin.TintColor.Value, out var tint) || tint == Color.white)
                return;
            foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer.GetComponent<TMPro.TMP_Text>() != null) continue; //text stays readable
                // The materials getter gives this renderer its own instances, so other objects
                // sharing the material are not tinted.
                foreach (var material in renderer.materials)
                {
                    // Both property names are tried so the tint works with shaders that use either
                    // one.
                    MultiplyColor(material, "_Color", tint);
                    MultiplyColor(material, "_BaseColor", tint);
                }
            }
        }

        private static void MultiplyColor(Material mat, string property, Color tint)
        {
            if (mat == null || !mat.HasProperty(property)) return;
            // This multiplies per channel; a colour of (0.8, 0.8, 0.8) tinted by (1, 0.5, 0.5)
            // becomes (0.8, 0.4, 0.4).
            mat.SetColor(property, mat.GetColor(property) * tint);
        }

        private Material FindBodyMaterial()
        {
            // It prefers the machine's own meshRenderer and otherwise takes the first MeshRenderer
            // among the children.
            var renderer = vm.meshRenderer != null ? vm.meshRenderer : GetComponentInChildren<MeshRenderer>();
            if (renderer == null) return null;
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
                if (materials[i] != null && (materials.Length == 1 || i != vm.destroyedMaterialIndex))
                    return materials[i];
            return renderer.sharedMaterial;
        }

        // A clone of the machine's surface material with a small generated
        // pixel texture in place of its own. Properties the clone lacks are
        // never written.
        private static Material PixelMaterial(Material body, Color32 baseColor, Color32 dark, Color32 accent, int seed)
        {
            // Without a body material every handle part gets no material, and AddPart leaves the
            // renderer's default in that case.
            if (body == null) return null;
            var mat = new Material(body);
            var tex = LowPoly.PixelTexture(baseColor, dark, accent, seed);
            foreach (var property in new[] { "_MainTex", "_BaseMap" })
            {
                if (!mat.HasProperty(property)) continue;
                mat.SetTexture(property, tex);
                mat.SetTextureScale(property, Vector2.one);
                mat.SetTextureOffset(property, Vector2.zero);
            }
            return mat;
        }

        private void BuildHandle(MachineFrame f, Vector3 outward, int layer, Material bodyMaterial)
        {
            float length = SlotSpawner.HandleLength(f);
            var pivot = SlotSpawner.HandlePivot(f, outward);

            // The handle is authored in world scale off the world-space pivot, so
            // it is built on a mount that cancels the average scale of the parent
            // chain.
            var w2l = transform.worldToLocalMatrix;
            var l2w = transform.localToWorldMatrix;
            // With the parent chain scaled (2, 2, 2), chainScale is 2 and the mount is scaled 0.5,
            // so the sizes below come out in world units.
            float chainScale = (l2w.GetColumn(0).magnitude + l2w.GetColumn(1).magnitude
                + l2w.GetColumn(2).magnitude) / 3f;
            // A degenerate near-zero scale falls back to 1 to avoid dividing by zero.
            if (chainScale < 1e-4f) chainScale = 1f;

            var mount = new GameObject("VelraRa_HandleMount").transform;
            mount.SetParent(transform, false);
            mount.localPosition = w2l.MultiplyPoint3x4(pivot);
            // The mount's local z faces the machine's front and its y faces up, which is the space
            // that GrabLever and AimAngle work in.
            mount.localRotation = Quaternion.LookRotation(
                w2l.MultiplyVector(f.front).normalized, w2l.MultiplyVector(f.up).normalized);
            mount.localScale = Vector3.one / chainScale;

            // This sign picks which local x side points outward, so the housing, slot and arm sit
            // on the outer side of the pivot.
            float horizSign = Mathf.Sign(Vector3.Dot(mount.localToWorldMatrix.MultiplyVector(Vector3.right), outward));
            if (horizSign == 0f) horizSign = 1f;

            handlePivot = new GameObject("VelraRa_Handle").transform;
            handlePivot.SetParent(mount, false);

            // All materials are clones of the machine's surface (PixelMaterial):
            // grey for the housing and arm, dark for the slot and hub, red for the knob.
            var greyMaterial = PixelMaterial(bodyMaterial, new Color32(92, 88, 90, 255), new Color32(50, 46, 48, 255), new Color32(142, 64, 54, 255), 7);
            var darkMaterial = PixelMaterial(bodyMaterial, new Color32(58, 54, 56, 255), new Color32(34, 31, 33, 255), new Color32(110, 52, 46, 255), 11);
            var redMaterial = PixelMaterial(bodyMaterial, new Color32(196, 70, 62, 255), new Color32(132, 38, 40, 255), new Color32(234, 138, 118, 255), 3);
            var body = LowPoly.Box(new Vector3(0.12f, 0.36f, 0.3f));
            var slot = LowPoly.Box(new Vector3(0.02f, 0.28f, 0.20f));
            var arm = LowPoly.Box(new Vector3(0.075f, length, 0.075f));
            var knob = LowPoly.Ball(0.12f, 6, 4);

            // The arm sits 0.115 to the outside of the pivot, and AimAngle samples its grab points
            // along this same x.
            float armX = horizSign * 0.115f;
            handleMount = mount;
            leverLength = length;
            armOffset = armX;
            AddPart(mount, "Housing", body, new Vector3(horizSign * 0.01f, 0f, 0f), greyMaterial);
            AddPart(mount, "Slot", slot, new Vector3(horizSign * 0.075f, 0f, 0f), darkMaterial);
            AddPart(handlePivot, "Hub", LowPoly.Box(new Vector3(0.07f, 0.15f, 0.15f)), new Vector3(armX, 0f, 0f), darkMaterial);
            AddPart(handlePivot, "Arm", arm, new Vector3(armX, length * 0.5f, 0f), greyMaterial);
            AddPart(handlePivot, "Knob", knob, new Vector3(armX, length + 0.072f, 0f), redMaterial);

            // The grab volume covers the arm and the knob, with some headroom.
            var grabGo = new GameObject("VelraRa_HandleGrab") { layer = layer };
            grabGo.transform.SetParent(handlePivot, false);
            var grabCollider = grabGo.AddComponent<BoxCollider>();
            grabCollider.center = new Vector3(armOffset, (length + 0.192f) * 0.5f, 0f);
            grabCollider.size = new Vector3(0.28f, length + 0.192f + 0.1f, 0.28f);
            var tagger = grabGo.AddComponent<ObjectTagger>();
            tagger.AddTag("HoldButton");
            var handle = grabGo.AddComponent<SlotHandle>();
            handle.machine = this;
            handle.tagger = tagger;
            int cost = Plugin.SpinCost.Value;
            var hover = grabGo.AddComponent<UT_HoverInfo>();
            // The wording switches to the singular only for a cost of exactly 1.
            hover.infoText = "SLOT MACHINE - hold the lever and pull it down (" + cost + (cost == 1 ? " roach)" : " roaches)");
        }

        /// <summary>
        /// Parts get a mesh and material but no collider, so the grab box is the only part of the
        /// lever that can be hit.
        /// </summary>
        private void AddPart(Transform parent, string partName, Mesh mesh, Vector3 localPos, Material mat)
        {
            var part = new GameObject(partName) { layer = gameObject.layer };
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPos;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            if (mat != null)
                renderer.sharedMaterial = mat;
        }

        /// <summary>
        /// Each line reads like "Coin   price  5  -&gt;  2.50% per spin", with the name padded to
        /// 28 characters.
        /// </summary>
        private void LogOddsTable()
        {
            var log = new StringBuilder();
            float total = chances.Sum();
            log.Append($"Slot odds ({pool.Count} prizes, {Plugin.SpinCost.Value} per spin, any win {total:P1}):");
            for (int i = 0; i < pool.Count; i++)
                log.Append($"\n  {PrizeName(pool[i]),-28} price {pool[i].price,2}  ->  {chances[i]:P2} per spin");
            Plugin.Log.LogInfo(log.ToString());
        }

        /// <summary>
        /// The name is taken from the purchase name first, then the item object, then the first
        /// spawn asset, and finally "?".
        /// </summary>
        private static string PrizeName(ENV_VendingMachine.Purchase p)
        {
            if (!string.IsNullOrEmpty(p.name)) return p.name;
            if (p.itemObject != null) return p.itemObject.name;
            if (p.spawnAssets != null && p.spawnAssets.Count > 0 && p.spawnAssets[0] != null)
                return p.spawnAssets[0].name;
            return "?";
        }

        // Each prize displays its own item icon: the purchase sprite, else
        // itemObject.itemData.normalSprite.
        private static Sprite SymbolSprite(ENV_VendingMachine.Purchase p)
        {
            if (p is null) return null;
            if (p.purchaseSprite != null) return p.purchaseSprite;
            if (p.itemObject != null && p.itemObject.itemData != null) return p.itemObject.itemData.normalSprite;
            return null;
        }

        // The sprite and the payout move together: the base game reads
        // purchase.itemObject when the button is pressed, so the icon on a reel
        // always matches what its fake purchase would hand out.
        private void SetResting(int reel, ENV_VendingMachine.Purchase symbol)
        {
            // A null symbol shows no icon but still carries pool[0]'s payout.
            shown[reel] = SymbolSprite(symbol);
            var fake = fakes[reel];
            reels[reel].purchase = fake;
            var prize = symbol ?? pool[0];
            fake.purchaseSprite = shown[reel];
            fake.itemObject = prize.itemObject;
            fake.spawnAssets = prize.spawnAssets;
            fake.spawnSettings = prize.spawnSettings;
        }

        private ENV_VendingMachine.Purchase RandomSymbol()
        {
            // With fewer than three prizes there is an extra empty outcome; for a pool of 2, each
            // of the two prizes and the empty result comes up one time in three.
            int none = pool.Count < 3 ? 1 : 0;
            int index = UnityEngine.Random.Range(0, pool.Count + none);
            return index < pool.Count ? pool[index] : null;
        }

        // A combination that is never all the same, sometimes with the first
        // two matching so a losing spin reads as a near miss.
        private ENV_VendingMachine.Purchase[] LosingCombo()
        {
            // A single reel can never show a mismatch, so it shows the empty symbol.
            var combo = new ENV_VendingMachine.Purchase[reels.Length];
            if (reels.Length == 1)
            {
                combo[0] = null;
                return combo;
            }
            for (int attempt = 0; attempt < 20; attempt++)
            {
                for (int i = 0; i < combo.Length; i++) combo[i] = RandomSymbol();
                // On three or more reels, about 30% of tries copy the first symbol into the
                // second, giving a near miss.
                if (combo.Length >= 3 && UnityEngine.Random.value < 0.3f) combo[1] = combo[0];
                if (combo.Any(s => s != combo[0])) return combo;
            }
            // After 20 matching tries, a null last symbol and a non-null first one guarantee that
            // the combination differs.
            combo[combo.Length - 1] = null;
            combo[0] ??= pool[0];
            return combo;
        }

        private void ShowIdleReels()
        {
            // Idle reels also go through SetResting, so each fake purchase matches its displayed
            // icon.
            var combo = LosingCombo();
            for (int i = 0; i < reels.Length; i++)
            {
                SetResting(i, combo[i]);
                views[i].Pulse = 1f;
                views[i].Show(shown[i]);
            }
        }

        private void Play(string sound, float volume = 1f)
        {
            if (sounds != null)
                sounds.PlaySound(sound, volume);
        }

        private void Pull()
        {
            // isActiveAndEnabled matters because StartCoroutine fails on an inactive object.
            if (!ready || spinning || !isActiveAndEnabled) return;
            // A dead or blocked machine plays the broken sound and charges nothing.
            if (DeadRef.Invoke(vm) || BlockedRef.Invoke(vm))
            {
                Play("vending:broken", 1f);
                return;
            }
            int cost = Plugin.SpinCost.Value;
            if (CL_GameManager.GetRoaches(false) < cost)
            {
                Play("vending:deny", 1f);
                return;
            }
            CL_GameManager.AddRoaches(-cost, false);
            // paid records the charge so that OnDisable can refund it if the spin is cut off.
            paid = cost;
            Play("vending:kaching", 1f);

            // A negative result means a loss, and otherwise it is the pool index of the prize.
            int win = Odds.Roll(chances, UnityEngine.Random.value);
            if (ForceJackpot)
            {
                ForceJackpot = false;
                // A forced jackpot overrides even a losing roll with a random big prize; with no
                // big prizes the roll stands, but the flag is still used up.
                var bigs = Enumerable.Range(0, pool.Count).Where(i => IsBig(pool[i])).ToList();
                if (bigs.Count > 0) win = bigs[UnityEngine.Random.Range(0, bigs.Count)];
            }
            // A win puts the same prize on every reel.
            var result = win >= 0
                ? Enumerable.Repeat(pool[win], reels.Length).ToArray()
                : LosingCombo();
            StartCoroutine(Spin(win, result));
        }

        public void GrabLever(Vector3 worldGrabPoint)
        {
            if (!ready || handleMount == null) return;
            held = true;
            // The grab point's distance from the pivot axis in the mount's y-z plane becomes the
            // radius that AimAngle tracks.
            Vector3 local = handleMount.worldToLocalMatrix.MultiplyPoint3x4(worldGrabPoint);
            // For example, with a lever length of 0.6 the radius is kept between 0.2 and 0.75.
            grabRadius = Mathf.Clamp(new Vector2(local.y, local.z).magnitude, 0.2f, leverLength + 0.15f);
        }

        public void ReleaseLever()
        {
            held = false;
        }

        // The lever angle whose grab point lies closest to the aiming ray, so
        // wherever the cursor is, that is where the lever is pulled to.
        private float AimAngle()
        {
            var cam = Camera.main;
            // Without a main camera the lever aims at full travel.
            if (cam == null) return PullAngle;
            var w2l = handleMount.worldToLocalMatrix;
            var eye = w2l.MultiplyPoint3x4(cam.transform.position);
            var ray = w2l.MultiplyVector(cam.transform.forward).normalized;
            float best = 0f;
            float bestMiss = float.MaxValue;
            // This samples 81 angles, one per degree from 0 to 80.
            for (float degrees = 0f; degrees <= PullAngle; degrees += 1f)
            {
                float theta = degrees * Mathf.Deg2Rad;
                // This point on the grab circle is where Euler(degrees, 0, 0) would carry the grab
                // point, starting straight up and swinging toward the front.
                var point = new Vector3(armOffset, Mathf.Cos(theta) * grabRadius, Mathf.Sin(theta) * grabRadius);
                // With ray normalised, this cross product's squared length is the squared distance
                // from the point to the aiming line.
                float miss = Vector3.Cross(point - eye, ray).sqrMagnitude;
                if (miss < bestMiss) { bestMiss = miss; best = degrees; }
            }
            return best;
        }

        private void UpdateLever()
        {
            if (handlePivot == null) return;
            float dt = Time.deltaTime;
            if (held)
            {
                // Fast enough to keep up with anyone's mouse, with the player's
                // speed as the only limit on a deliberate pull.
                leverAngle = Mathf.MoveTowards(leverAngle, AimAngle(), 420f * dt);
            }
            else if (leverAngle > 0f)
            {
                // The return is quicker the higher the lever is: 560 degrees per second from 80
                // degrees, and a floor of 90 once below about 12.9 degrees.
                float returnSpeed = Mathf.Max(90f, leverAngle * 7f);
                leverAngle = Mathf.MoveTowards(leverAngle, 0f, returnSpeed * dt);
            }
            handlePivot.localRotation = Quaternion.Euler(leverAngle, 0f, 0f);

            // A light tick every 15 degrees of travel.
            if (Mathf.Abs(leverAngle - lastClickAngle) >= 15f)
            {
                lastClickAngle = leverAngle;
                Play("vending:ticker", 0.35f);
            }

            // Re-arming at 16 degrees means the lever has to return most of the way before it can
            // fire another pull.
            if (!leverArmed && leverAngle <= 16f)
                leverArmed = true;
            // Pull can still refuse, for example while spinning, and the lever stays disarmed
            // regardless.
            if (leverArmed && held && leverAngle >= PullAngle * TriggerFraction)
            {
                leverArmed = false; // must let go back to the start before pulling again
                Pull();
            }
        }

        // Reels stop staggered, left to right. Each reel scrolls until its stop
        // time, then takes its result on the next symbol, latches it in and
        // bounces briefly before coming to rest.
        private IEnumerator Spin(int win, ENV_VendingMachine.Purchase[] result)
        {
            spinning = true;
            int n = views.Length;
            // The chosen prize lands this long after the pull, reel by reel.
            float landAt = Plugin.SpinDuration.Value;
            var stopAt = new float[n];
            var phase = new int[n];      // 0 spinning, 1 result staged, 2 settling, 3 stopped
            var settle = new float[n];
            for (int i = 0; i < n; i++)
            {
                // With a landAt of 3 and three reels, the reels stop at 1.5, 2.25 and 3 seconds; a
                // single reel stops at landAt.
                stopAt[i] = n == 1 ? landAt : landAt * (0.5f + 0.5f * i / (n - 1));
                views[i].Tint = vm.availableColor;
                views[i].Pulse = 1f;
                // Each reel starts with a random symbol queued up next.
                views[i].SetNext(SymbolSprite(RandomSymbol()));
            }
            float t = 0f;
            float tickCooldown = 0f;
            int stopped = 0;
            while (stopped < n)
            {
                float dt = Time.deltaTime;
                t += dt;
                tickCooldown -= dt;
                // The speed ramps from 2.5 to 9 symbols per second over the first 0.4 s, and Lerp
                // clamps it there afterwards.
                float speed = Mathf.Lerp(2.5f, ReelSpeed, t / 0.4f);
                bool clicked = false;
                for (int i = 0; i < n; i++)
                {
                    var view = views[i];
                    if (phase[i] <= 1)
                    {
                        view.Roll += speed * dt;
                        if (view.Roll >= 1f)
                        {
                            clicked = true;
                            // On the roll after the result was staged, the reel locks: its roll
                            // resets and it moves to settling.
                            if (phase[i] == 1)
                            {
                                view.Advance(SymbolSprite(RandomSymbol()));
                                view.Roll = 0f;
                                phase[i] = 2;
                                // The fake purchase takes the result at landing time, so the
                                // payout matches what the reel now shows.
                                SetResting(i, result[i]);
                                Play("vending:ticker", 1f); //final land sound
                            }
                            else
                            {
                                view.Roll -= 1f;
                                // The first full symbol after the stop time stages this reel's
                                // result as the next symbol.
                                if (t >= stopAt[i])
                                {
                                    view.Advance(SymbolSprite(result[i]));
                                    phase[i] = 1;
                                }
                                else
                                {
                                    view.Advance(SymbolSprite(RandomSymbol()));
                                }
                            }
                        }
                    }
                    else if (phase[i] == 2)
                    {
                        settle[i] += dt;
                        if (settle[i] >= BounceTime)
                        {
                            view.Roll = 0f;
                            phase[i] = 3;
                            // The loop ends only when every reel has counted itself stopped here.
                            stopped++;
                        }
                        else
                        {
                            //brief bounce past the stop and back
                            view.Roll = 0.14f * Mathf.Sin(Mathf.PI * settle[i] / BounceTime);
                        }
                    }
                    view.Apply();
                }
                // Ticks are throttled to at most one every 0.09 s, however many reels clicked.
                if (clicked && tickCooldown <= 0f)
                {
                    Play("vending:ticker", 0.45f);
                    tickCooldown = 0.09f;
                }
                yield return null;
            }
            // Every reel is redrawn with its resting sprite from SetResting.
            for (int i = 0; i < n; i++)
                views[i].Show(shown[i]);

            // A machine that died during the spin pays out nothing, and paid is cleared below, so
            // there is no refund either.
            if (win >= 0 && !DeadRef.Invoke(vm) && IsBig(pool[win]))
            {
                Play("vending:approve", 1f);
                Plugin.Log.LogInfo("JACKPOT: " + PrizeName(pool[win]));
                yield return Jackpot.Celebrate(this, reelCenter + frontDir * 0.15f, frontDir, upDir,
                    spriteMaterial, views, 1.9f);
                Dispense(pool[win]);
                Play("vending:kaching", 1f);
            }
            else if (win >= 0 && !DeadRef.Invoke(vm))
            {
                Play("vending:approve", 1f);
                for (float f = 0f; f < 0.7f; f += Time.deltaTime)
                {
                    // For 0.7 s all reels pulse with a period of 0.35 s, giving two beats that
                    // peak at 1.22 scale.
                    float pulse = 1f + 0.22f * Mathf.Abs(Mathf.Sin(Mathf.PI * f / 0.35f));
                    for (int i = 0; i < n; i++)
                    {
                        views[i].Pulse = pulse;
                        views[i].Apply();
                    }
                    yield return null;
                }
                Dispense(pool[win]);
            }
            else
            {
                yield return new WaitForSeconds(0.15f);
                Play("vending:deny", 0.5f);
            }

            // The spin is complete here, so a later disable refunds nothing.
            paid = 0;
            spinning = false;
        }

        // Prizes priced at or above the configured minimum are big wins and
        // get the jackpot celebration.
        private static bool IsBig(ENV_VendingMachine.Purchase p)
            => p != null && p.price >= Plugin.BigWinMinValue.Value;

        private void Dispense(ENV_VendingMachine.Purchase prize)
        {
            var spawns = new List<GameObject>();
            // Spawn assets take precedence, and the item object is used only when there are none.
            if (prize.spawnAssets == null || prize.spawnAssets.Count == 0)
                spawns.Add(prize.itemObject.gameObject);
            else
                spawns.AddRange(prize.spawnAssets);
            var spot = vm.spawnSpot;
            foreach (var spawn in spawns)
            {
                if (spawn == null) continue;
                // Spawns are created at the machine's spawn spot, under the machine's parent
                // rather than the machine itself.
                var obj = UnityEngine.Object.Instantiate(spawn, spot.position, spot.rotation, transform.parent);
                var tagger = obj.GetComponent<ObjectTagger>();
                if (tagger != null) tagger.AddTag("Vended");
                var rb = obj.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.isKinematic = false;
                    // A physics prize is launched at 5 units per second along the spot's forward
                    // direction.
                    rb.linearVelocity = spot.forward * 5f;
                }
            }
            Plugin.Log.LogInfo("Slot machine paid out: " + PrizeName(prize));
        }

    }
}
