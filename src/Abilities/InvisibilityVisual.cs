/*
 * Gives the local player a ghostly look while invisible, applied only for the span of each camera
 * render. Before a camera culls, Apply swaps the player's mesh materials for transparent copies on
 * the spirit shader or a fallback, and hides other renderers. After that camera renders, Restore
 * puts the originals back. A stack of in-progress cameras handles nested renders, and RecoverFrame
 * and BeforeEquipmentUpdate restore the originals if a render never completed.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

namespace Vampirizm.Abilities
{
    internal sealed class InvisibilityVisual
    {
        private const string SpiritShader = "Custom/Fallen Warrior";
        private const float LocalAlpha = 0.38f;

        private readonly Player _player;
        /// <summary>
        /// Per-renderer record of original and ghost materials. Entries persist between renders, so
        /// ghost materials are reused.
        /// </summary>
        private readonly Dictionary<Renderer, RendererState> _states = new Dictionary<Renderer, RendererState>();
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<Renderer> _removed = new List<Renderer>();
        private readonly HashSet<Renderer> _seen = new HashSet<Renderer>();
        /// <summary>
        /// Cameras between their pre-cull and post-render callbacks, in start order; materials are
        /// swapped only while this list is non-empty.
        /// </summary>
        private readonly List<Camera> _cameras = new List<Camera>();
        private Shader _shader;
        private SoftReference<Material> _spiritMaterial;
        /// <summary>
        /// True once the soft reference has been taken and must be released on deactivation.
        /// </summary>
        private bool _holdsSpiritMaterial;
        private bool _shaderAttempted;
        /// <summary>
        /// Frame of the last Apply, used to detect a swap left in place from an earlier frame.
        /// </summary>
        private int _renderFrame = -1;
        private bool _reportedVisual;
        private bool _active;
        private bool _warned;

        internal InvisibilityVisual(Player player)
        {
            _player = player;
        }

        internal void SetActive(bool active)
        {
            // The ghost look is only ever shown for the local player; for any other player this
            // call deactivates.
            active &= _player != null && _player == Player.m_localPlayer;
            if (!active)
            {
                // Already fully off: nothing to undo, which matters because UpdateLocal calls this
                // every frame.
                if (!_active && _states.Count == 0 && _cameras.Count == 0) return;
                Camera.onPreCull -= BeforeCamera;
                Camera.onPostRender -= AfterCamera;
                _active = false;
                Restore();
                foreach (var state in _states.Values) DestroyMaterials(state.Ghost);
                _states.Clear();
                _renderers.Clear();
                _removed.Clear();
                _seen.Clear();
                // Resetting the shader and the attempt flag lets the next activation load the
                // shader again.
                if (_holdsSpiritMaterial) _spiritMaterial.Release();
                _holdsSpiritMaterial = false;
                _spiritMaterial = default;
                _shader = null;
                _shaderAttempted = false;
                _reportedVisual = false;
                _warned = false;
                return;
            }
            // Runs on every activating call, so a shader that could not be tried before
            // AssetManager was ready is tried on a later frame.
            PrepareShader();
            if (_active) return;
            _active = true;
            Camera.onPreCull += BeforeCamera;
            Camera.onPostRender += AfterCamera;
        }

        private void PrepareShader()
        {
            // Once assets are ready, only one attempt is made per activation. A failed attempt is
            // not repeated until SetActive(false) resets the flag.
            if (_shader != null || _shaderAttempted || !AssetManager.Instance.IsReady()) return;
            _shaderAttempted = true;
            string diagnostic = "material not found in SoftRef manifest";
            try
            {
                // Load the vanilla material through its soft reference; it is
                // released again when the visual is switched off.
                _spiritMaterial = AssetManager.Instance.GetSoftReference<Material>("FallenWarrior");
                if (_spiritMaterial.IsValid)
                {
                    _holdsSpiritMaterial = true;
                    LoadResult result = _spiritMaterial.Load();
                    Material material = result == LoadResult.Succeeded ? _spiritMaterial.Asset : null;
                    Shader shader = material != null ? material.shader : null;
                    diagnostic = $"material load={result}, shader={shader?.name ?? "null"}, supported={shader?.isSupported == true}";
                    // The loaded shader is used only if it is the expected spirit shader and
                    // supported here. Otherwise the code falls back to Shader.Find by name, then
                    // to "Standard TwoSided".
                    if (shader != null && shader.name == SpiritShader && shader.isSupported)
                    {
                        _shader = shader;
                    }
                }
            }
            catch (System.Exception ex)
            {
                diagnostic = "material load error: " + ex.Message;
            }
            if (_shader == null)
            {
                _shader = Shader.Find(SpiritShader);
                if (_shader == null || !_shader.isSupported) _shader = Shader.Find("Standard TwoSided");
            }
            if (_shader != null && _shader.isSupported)
            {
                Plugin.LogInfo("Invisibility shader ready: " + _shader.name + "; " + diagnostic);
                return;
            }
            // With no supported shader, _shader stays null and Apply does nothing, so the player
            // renders normally.
            _shader = null;
            Plugin.Warn("Invisibility visual unavailable: " + diagnostic + "; no supported fallback shader.");
            _warned = true;
        }

        internal void RecoverFrame()
        {
            // A non-empty camera list from an earlier frame means a post-render callback never
            // arrived, so the swapped materials are put back.
            if (_cameras.Count > 0 && _renderFrame != Time.frameCount)
                Restore();
            if (_active && (_player == null || _player != Player.m_localPlayer))
                SetActive(false);
        }

        internal void BeforeEquipmentUpdate()
        {
            if (_cameras.Count > 0) Restore();
        }

        private void BeforeCamera(Camera camera)
        {
            RecoverFrame();
            if (!_active) return;
            // The same camera starting again before its post-render leaves a stale entry;
            // restoring clears the list before the camera is re-added.
            if (_cameras.Contains(camera)) Restore();
            _cameras.Add(camera);
            // Only the first camera on the stack performs the swap; nested renders reuse it.
            if (_cameras.Count > 1) return;
            _renderFrame = Time.frameCount;
            try { Apply(); }
            catch (System.Exception ex)
            {
                if (!_warned) Plugin.Warn($"Invisibility visual restored after a render error: {ex}");
                // Any failure while swapping turns the visual off and restores the originals; the
                // warning is logged only once.
                SetActive(false);
                _warned = true;
            }
        }

        private void AfterCamera(Camera camera)
        {
            int cameraIndex = _cameras.LastIndexOf(camera);
            if (cameraIndex < 0) return;
            // Pops this camera and every camera pushed after it; e.g. with stack [A, B], A
            // finishing empties the stack and triggers a restore.
            _cameras.RemoveRange(cameraIndex, _cameras.Count - cameraIndex);
            if (_cameras.Count == 0) Restore();
        }

        private void Apply()
        {
            if (_shader == null) return;
            _renderers.Clear();
            _seen.Clear();
            // Includes inactive children, so renderers on currently hidden objects are tracked
            // too.
            _player.GetComponentsInChildren(true, _renderers);
            foreach (var renderer in _renderers)
            {
                if (renderer == null) continue;
                _seen.Add(renderer);
                if (!_states.TryGetValue(renderer, out var state))
                {
                    state = new RendererState { Renderer = renderer };
                    _states.Add(renderer, state);
                }
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    // Renderers other than meshes are hidden instead of
                    // getting ghost materials.
                    state.WasForcedOff = renderer.forceRenderingOff;
                    // WasForcedOff keeps the renderer's own flag, so Restore leaves
                    // already-disabled renderers off.
                    state.Hidden = true;
                    state.Applied = true;
                    renderer.forceRenderingOff = true;
                    continue;
                }

                var originals = renderer.sharedMaterials;
                // Ghost slots are rebuilt only when the original material array changes, e.g.
                // after equipment changes; otherwise the same ghost materials are refreshed.
                if (!SameMaterials(state.Original, originals))
                {
                    DestroyMaterials(state.Ghost);
                    state.Original = originals;
                    state.Ghost = new Material[originals.Length];
                }
                for (int i = 0; i < originals.Length; i++)
                {
                    var original = originals[i];
                    if (original == null) continue;
                    if (state.Ghost[i] == null) state.Ghost[i] = new Material(_shader);
                    // Properties are copied on every render, so changes to the source material
                    // show up in its ghost.
                    UpdateMaterial(original, state.Ghost[i]);
                }
                state.Applied = true;
                renderer.sharedMaterials = state.Ghost;
            }

            _removed.Clear();
            foreach (var pair in _states)
            {
                // Renderers no longer under the player lose their state, and their ghost materials
                // are destroyed.
                if (!_seen.Contains(pair.Key))
                {
                    DestroyMaterials(pair.Value.Ghost);
                    _removed.Add(pair.Key);
                }
            }
            foreach (var renderer in _removed) _states.Remove(renderer);
            if (!_reportedVisual && _states.Count > 0)
            {
                Plugin.LogInfo($"Invisibility visual applied to {_states.Count} renderers using {_shader.name}.");
                _reportedVisual = true;
            }
        }

        private void Restore()
        {
            foreach (var state in _states.Values)
            {
                // States not swapped since the last restore are skipped; for a destroyed renderer
                // only the flag is cleared.
                if (!state.Applied) continue;
                if (state.Renderer != null)
                {
                    if (state.Hidden) state.Renderer.forceRenderingOff = state.WasForcedOff;
                    else state.Renderer.sharedMaterials = state.Original;
                }
                state.Applied = false;
            }
            _cameras.Clear();
        }

        private static void UpdateMaterial(Material source, Material ghost)
        {
            ghost.CopyPropertiesFromMaterial(source);
            ghost.shaderKeywords = System.Array.Empty<string>();
            ghost.SetOverrideTag("RenderType", "Transparent");
            // Queue 3000 is Unity's Transparent render queue, so ghosts draw after opaque
            // geometry.
            ghost.renderQueue = 3000;
            if (ghost.shader.name == SpiritShader)
            {
                // The tint is an equal grey at the local alpha level on all three colour channels,
                // with full alpha.
                ghost.SetColor("_TintColor", new Color(LocalAlpha, LocalAlpha, LocalAlpha, 1f));
                // Fill in the skin properties from the source's regular ones
                // where the source does not provide them.
                if (!source.HasProperty("_SkinColor"))
                    ghost.SetColor("_SkinColor", source.HasProperty("_Color") ? source.GetColor("_Color") : Color.white);
                if (!source.HasProperty("_SkinBumpMap") && source.HasProperty("_BumpMap"))
                    ghost.SetTexture("_SkinBumpMap", source.GetTexture("_BumpMap"));
                return;
            }
            // Fallback shader: plain alpha blending at the local alpha,
            // without depth writes.
            var color = source.HasProperty("_Color") ? source.GetColor("_Color") :
                source.HasProperty("_SkinColor") ? source.GetColor("_SkinColor") : Color.white;
            // The base colour comes from _Color, else _SkinColor, else white; only its alpha
            // changes, e.g. (1,0,0,1) becomes (1,0,0,0.38).
            color.a = LocalAlpha;
            ghost.SetColor("_Color", color);
            ghost.SetFloat("_Mode", 2f);
            ghost.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            ghost.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            ghost.SetInt("_ZWrite", 0);
            ghost.EnableKeyword("_ALPHABLEND_ON");
        }

        private static bool SameMaterials(Material[] left, Material[] right)
        {
            // A null array on either side counts as different, so a new state always builds its
            // ghost array on first use.
            if (left == null || right == null || left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
            return true;
        }

        private static void DestroyMaterials(Material[] materials)
        {
            if (materials == null) return;
            foreach (var material in materials) if (material != null) Object.Destroy(material);
        }

        /// <summary>
        /// Applied is true only between Apply and the next Restore; Hidden marks renderers that are
        /// switched off instead of reskinned.
        /// </summary>
        private sealed class RendererState
        {
            internal Renderer Renderer;
            internal Material[] Original;
            internal Material[] Ghost;
            internal bool Applied;
            internal bool Hidden;
            internal bool WasForcedOff;
        }
    }
}
