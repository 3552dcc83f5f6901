/*
 * Replaces one enemy's head with custom portrait meshes and changes the grab-tooltip label for
 * enemies with these heads. PortraitBindings.Apply checks the enemy's animation hierarchy against
 * fixed calibration values, hides the original head renderers, parents new mesh children under the
 * head anchor and swaps nine body meshes; any failed check throws and rolls back what was changed.
 * Maintain reasserts that state on each call, drives the hit flash and drops bindings whose
 * objects were destroyed, while RestoreAll undoes everything. VisibleEnemyNames patches
 * EnemyRigidbody.Update so the tooltip string passes through Resolve, which picks a label from
 * head mesh names under the enemy's parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Pelmelix {
    internal sealed class PortraitBindings {
        /// <summary>
        /// Mesh names of the nine body variants; Apply requires each to appear exactly once and
        /// looks up its replacement by this name.
        /// </summary>
        private static readonly HashSet<string> BodyMeshes = new HashSet<string>(StringComparer.Ordinal) {
            "body", "arm_straight_R", "arm_bent_R", "arm_straight_L", "arm_bent_L",
            "leg_straight_R", "leg_bent_R", "leg_straight_L", "leg_bent_L"
        };
        /// <summary>
        /// Keyed by controller instance ID, so a repeated Apply for an already bound controller
        /// returns true without doing anything.
        /// </summary>
        private readonly Dictionary<int, Binding> bindings = new Dictionary<int, Binding>();
        /// <summary>
        /// Reused scratch list: Maintain removes expired keys after the loop, because removing from
        /// the dictionary while enumerating it would throw.
        /// </summary>
        private readonly List<int> expired = new List<int>();

        /// <summary>
        /// Returns false with nothing changed when the controller is missing, its scene is invalid
        /// or the assets aren't ready, so a later call can try again; layout mismatches throw
        /// instead.
        /// </summary>
        internal bool Apply(EnemyValuableThrower controller, PortraitAssets assets, Action<string> log) {
            if (controller == null || !controller.gameObject.scene.IsValid() || !assets.Ready) return false;
            var key = controller.GetInstanceID();
            if (bindings.ContainsKey(key)) return true;

            var owner = controller.GetComponentInParent<EnemyParent>();
            var animation = controller.anim;
            // Confirms the animation belongs to the same enemy and points back to this controller,
            // so all edits below land on one enemy.
            if (owner == null || animation == null || animation.GetComponentInParent<EnemyParent>() != owner || animation.controller != controller) throw new InvalidOperationException("Verified Rugrat animation owner is unavailable.");

            Transform head = null;
            // Inactive children are included; a second "ANIM HEAD" throws rather than picking one
            // of them.
            foreach (var transform in animation.GetComponentsInChildren<Transform>(true)) if (transform.name == "ANIM HEAD") { if (head != null) throw new InvalidOperationException("Ambiguous Rugrat head anchors."); head = transform; }
            // The head's parent must sit under "ANIM BODY", and its local position must match the
            // stored vector within a squared distance of 0.000001, i.e. about 0.001 units.
            if (head == null || head.GetComponentInParent<EnemyParent>() != owner || head.parent == null || head.parent.parent == null || head.parent.parent.name != "ANIM BODY" || (head.parent.localPosition - new Vector3(0f, .27126074f, -.01176444f)).sqrMagnitude > .000001f) throw new InvalidOperationException("Verified Rugrat head anchor is missing.");

            var mesh = head.Find("mesh head");
            var filter = mesh == null ? null : mesh.GetComponent<MeshFilter>();
            var original = mesh == null ? null : mesh.GetComponent<MeshRenderer>();
            // The head mesh must match its name, vertex count, identity local transform and stored
            // bounds, because the portrait pieces are placed in this mesh's local space.
            if (filter == null || original == null || filter.sharedMesh == null || filter.sharedMesh.name != "head" || filter.sharedMesh.vertexCount != 322 ||
                mesh.localPosition.sqrMagnitude > .000001f || (mesh.localScale - Vector3.one).sqrMagnitude > .000001f || Quaternion.Angle(mesh.localRotation, Quaternion.identity) > .1f ||
                (filter.sharedMesh.bounds.center - new Vector3(0f, .15112521f, .13254835f)).sqrMagnitude > .000001f ||
                (filter.sharedMesh.bounds.extents - new Vector3(.27643389f, .24636467f, .23048638f)).sqrMagnitude > .000001f)
                throw new InvalidOperationException("Rugrat head calibration changed; keeping the original model.");

            // Created before the try so the catch can restore whatever had already been changed.
            var binding = new Binding { Controller = controller, Owner = owner, OriginalHead = original };
            try {
                foreach (var renderer in mesh.GetComponentsInChildren<Renderer>(true)) {
                    if (!(renderer is MeshRenderer) || renderer.GetComponentInParent<EnemyParent>() != owner) throw new InvalidOperationException("Unexpected renderer in Rugrat head hierarchy.");
                    // Keeps each renderer's prior forceRenderingOff value, so Restore puts back
                    // exactly what was there.
                    binding.Hidden.Add(new Hidden { Renderer = renderer, ForceOff = renderer.forceRenderingOff });
                }
                if (binding.Hidden.Count != 4) throw new InvalidOperationException("Rugrat head/eye variant layout changed.");
                binding.Flash = new HitFlash(controller.GetComponent<EnemyHealth>(), original, log);

                var root = new GameObject("Pelmelix portrait");
                binding.Root = root;
                root.layer = mesh.gameObject.layer;
                // Kept inactive until Maintain decides whether the original head would be visible.
                root.SetActive(false);
                // Passing false keeps the new root's identity local transform, placing it at the
                // head anchor.
                root.transform.SetParent(head, false);

                foreach (var piece in assets.Pieces) {
                    var child = new GameObject("Pelmelix " + piece.Name);
                    child.layer = root.layer;
                    child.transform.SetParent(root.transform, false);
                    child.AddComponent<MeshFilter>().sharedMesh = piece.Mesh;
                    var renderer = child.AddComponent<MeshRenderer>();
                    // Material index 1 selects the accessory material; any other value gets skin.
                    renderer.sharedMaterial = piece.Material == 1 ? assets.Accessory : assets.Skin;
                    // Copies the original head's shadow and probe settings, so the portrait is lit
                    // like the model it replaces.
                    renderer.shadowCastingMode = original.shadowCastingMode;
                    renderer.receiveShadows = original.receiveShadows;
                    renderer.lightProbeUsage = original.lightProbeUsage;
                    renderer.reflectionProbeUsage = original.reflectionProbeUsage;
                    binding.Flash.Add(renderer, null);
                }

                var seenBodyMeshes = new HashSet<string>(StringComparer.Ordinal);
                foreach (var bodyFilter in animation.GetComponentsInChildren<MeshFilter>(true)) {
                    // Skips unrelated meshes and anything inside the head mesh's own hierarchy.
                    if (bodyFilter.sharedMesh == null || !BodyMeshes.Contains(bodyFilter.sharedMesh.name) || bodyFilter.transform.IsChildOf(mesh)) {
                        continue;
                    }
                    var bodyRenderer = bodyFilter.GetComponent<MeshRenderer>();
                    if (bodyRenderer == null || bodyRenderer.GetComponentInParent<EnemyParent>() != owner) throw new InvalidOperationException("Unexpected Rugrat body owner.");
                    var name = bodyFilter.sharedMesh.name;
                    // A duplicate body name or a vertex count differing from the expected count
                    // for that name aborts the whole binding.
                    if (!seenBodyMeshes.Add(name) || bodyFilter.sharedMesh.vertexCount != ModelValidation.NativeBodyVertices[name]) {
                        throw new InvalidOperationException("Rugrat body geometry calibration changed.");
                    }
                    binding.Flash.Add(bodyRenderer, assets.BodyTexture);
                    binding.Body.Add(bodyFilter, assets.BodyPieces[name]);
                }
                // All nine body names must have been found, not just a subset.
                if (seenBodyMeshes.Count != BodyMeshes.Count) throw new InvalidOperationException("Rugrat body variant layout changed.");

                // Registered before the first Maintain; if that or the log call throws, the catch
                // removes it again.
                bindings.Add(key, binding);
                Maintain(binding);
                log("Pelmelix attached to native Rugrat ANIM HEAD; 4 original head surfaces hidden, 9 body variants use the custom shape; native animation transforms, AI, attacks, collisions and spawn identifiers preserved.");
                return true;
            } catch {
                bindings.Remove(key);
                Restore(binding);
                throw;
            }
        }

        /// <summary>
        /// The portrait is shown only while the original head renderer is enabled, active in the
        /// hierarchy, and the first hidden renderer wasn't forced off before binding; for example,
        /// deactivating the enemy's head object also deactivates the portrait.
        /// </summary>
        private static void Maintain(Binding binding) {
            foreach (var hidden in binding.Hidden) if (hidden.Renderer != null) hidden.Renderer.forceRenderingOff = true;
            if (binding.Root != null && binding.OriginalHead != null) {
                var visible = binding.OriginalHead.enabled && binding.OriginalHead.gameObject.activeInHierarchy && !binding.Hidden[0].ForceOff;
                if (binding.Root.activeSelf != visible) binding.Root.SetActive(visible);
            }
            if (binding.Flash != null) binding.Flash.Update();
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so a binding whose controller, owner or
        /// root is gone is restored and dropped.
        /// </summary>
        internal void Maintain() {
            expired.Clear();
            foreach (var pair in bindings) {
                if (pair.Value.Controller == null || pair.Value.Owner == null || pair.Value.Root == null) {
                    Restore(pair.Value);
                    expired.Add(pair.Key);
                } else Maintain(pair.Value);
            }
            foreach (var key in expired) bindings.Remove(key);
        }

        /// <summary>
        /// Handles partly built bindings by checking each part for null; clearing Hidden and Root
        /// means a repeated call no longer touches those renderers or the root.
        /// </summary>
        private static void Restore(Binding binding) {
            binding.Body.Dispose();
            if (binding.Flash != null) { binding.Flash.Dispose(); binding.Flash = null; }
            foreach (var hidden in binding.Hidden) if (hidden.Renderer != null) hidden.Renderer.forceRenderingOff = hidden.ForceOff;
            // Deactivated first because Object.Destroy only takes effect at the end of the frame;
            // this hides the root at once.
            if (binding.Root != null) { binding.Root.SetActive(false); UnityEngine.Object.Destroy(binding.Root); }
            binding.Hidden.Clear();
            binding.Root = null;
        }

        internal void RestoreAll() {
            foreach (var binding in bindings.Values) Restore(binding);
            bindings.Clear();
        }

        /// <summary>
        /// Per-enemy record of every change Apply made, used by Maintain and Restore.
        /// </summary>
        private sealed class Binding {
            internal EnemyValuableThrower Controller;
            internal EnemyParent Owner;
            internal MeshRenderer OriginalHead;
            internal GameObject Root;
            internal HitFlash Flash;
            internal readonly BodyMeshOverrides Body = new BodyMeshOverrides();
            internal readonly List<Hidden> Hidden = new List<Hidden>();
        }

        /// <summary>
        /// ForceOff holds the renderer's value from before binding.
        /// </summary>
        private sealed class Hidden { internal Renderer Renderer; internal bool ForceOff; }
    }

    internal sealed class VisibleEnemyNames : IDisposable {
        private const string PatchId = "dorletor.pelmelix.visible_names";
        /// <summary>
        /// Private field read by reflection; Install refuses to patch unless it exists and has type
        /// EnemyParent.
        /// </summary>
        private static readonly FieldInfo Parent = AccessTools.Field(typeof(EnemyRigidbody), "enemyParent");
        /// <summary>
        /// The exact overload whose call site the transpiler searches for.
        /// </summary>
        private static readonly MethodInfo Tooltip = AccessTools.Method(typeof(ItemInfoUI), "ItemInfoText", new[] { typeof(ItemAttributes), typeof(string), typeof(bool) });
        private Harmony harmony;

        /// <summary>
        /// A second call returns early once patched; a failed contract check throws before anything
        /// is patched.
        /// </summary>
        internal void Install(Action<string> log) {
            if (harmony != null) return;
            MethodInfo update = AccessTools.Method(typeof(EnemyRigidbody), "Update");
            if (Parent == null || Parent.FieldType != typeof(EnemyParent) || Tooltip == null || update == null) throw new InvalidOperationException("Native tooltip contract changed; original labels retained.");
            var instance = new Harmony(PatchId);
            try {
                // Passed in the transpiler slot, so Update's instructions are rewritten rather
                // than wrapped.
                instance.Patch(update, null, null, new HarmonyMethod(typeof(VisibleEnemyNames), "TooltipTextOnly"));
                harmony = instance;
                log("Visible grab labels: CORVALO, BRANDOLI, MIGNÀ. Canonical spawn names and localization assets unchanged.");
            } catch { instance.UnpatchSelf(); throw; }
        }

        /// <summary>
        /// Returns the original text unless exactly one distinct label is found among active meshes
        /// directly owned by this enemy; e.g. a "Pelmelix head" and a "Corvalo Modeled Head" under
        /// one parent yield the original.
        /// </summary>
        private static string Resolve(string original, EnemyRigidbody body) {
            if (body == null || Parent == null) return original;
            var owner = Parent.GetValue(body) as EnemyParent;
            if (owner == null) return original;
            string label = null;
            foreach (var filter in owner.GetComponentsInChildren<MeshFilter>(false)) {
                if (filter.sharedMesh == null || filter.GetComponentInParent<EnemyParent>() != owner) continue;
                string candidate = null;
                switch (filter.sharedMesh.name) {
                    case "Pelmelix head": candidate = "MIGNÀ"; break;
                    case "Corvalo Modeled Head": candidate = "CORVALO"; break;
                    case "HeadmanPortrait skinned head": candidate = "BRANDOLI"; break;
                }
                if (candidate != null) {
                    if (label != null && label != candidate) return original;
                    label = candidate;
                }
            }
            return label ?? original;
        }

        /// <summary>
        /// A second call does nothing, because harmony is set to null after unpatching.
        /// </summary>
        public void Dispose() { if (harmony == null) return; harmony.UnpatchSelf(); harmony = null; }

        /// <summary>
        /// Finds the sequence ldloc.0, ldc.i4.1, call ItemInfoText and inserts ldarg.0 and call
        /// Resolve before the ldc.i4.1, so the string just loaded plus this EnemyRigidbody are
        /// replaced by Resolve's result. Labels and exception blocks move to the inserted load, so
        /// jumps that targeted ldc.i4.1 still run the new calls.
        /// </summary>
        private static IEnumerable<CodeInstruction> TooltipTextOnly(IEnumerable<CodeInstruction> input) {
            var code = new List<CodeInstruction>(input); var resolve = AccessTools.Method(typeof(VisibleEnemyNames), "Resolve"); int patched = 0, index = 0;
            for (; index < code.Count; ++index) { var current = code[index]; if (current.opcode == OpCodes.Ldc_I4_1 && index > 0 && index + 1 < code.Count && code[index - 1].opcode == OpCodes.Ldloc_0 && code[index + 1].Calls(Tooltip)) { var load = new CodeInstruction(OpCodes.Ldarg_0); load.labels.AddRange(current.labels); current.labels.Clear(); load.blocks.AddRange(current.blocks); current.blocks.Clear(); yield return load; yield return new CodeInstruction(OpCodes.Call, resolve); ++patched; } yield return current; }
            // Runs only after every instruction has been yielded; throwing here fails the patch,
            // and Install's catch unpatches.
            if (patched != 1) throw new InvalidOperationException("Expected one native grab-tooltip call; presentation patch cancelled.");
        }
    }
}
