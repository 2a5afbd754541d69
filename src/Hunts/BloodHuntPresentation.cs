/*
 * Shows an active blood hunt on the client as a timed status effect with kill progress, two
 * minimap pins at the hunt centre, and fading red vertical marks for tracks. Tick takes the local
 * player and first calls Prepare, which rebuilds the pins whenever the hunt id or the minimap
 * instance changes; Reset tears down pins, particles, material and texture. Track draws one mark
 * at once, while ReceiveTrail queues batches of XZ points that must arrive in offset order and
 * ShowLoadedTrail turns them into marks once their zone is loaded. All of this state is static and
 * shared by these calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Vampirizm.Hunts {
    internal static class BloodHuntPresentation {
        private const string EffectName = "VampirizmBloodHunt";
        private static readonly int EffectHash = StringExtensionMethods.GetStableHashCode(EffectName);
        private const float TrackHeight = 1.25f;
        private static StatusEffect _effect;
        private static Minimap _map;
        private static Minimap.PinData _area;
        private static Minimap.PinData _pin;
        private static string _attempt;
        private static ParticleSystem _tracks;
        private static Material _trackMaterial;
        private static Texture2D _trackTexture;
        /// <summary>
        /// Received trail points not yet drawn; y is 0 here and is replaced by the ground height
        /// when the point is shown.
        /// </summary>
        private static readonly List<Vector3> PendingTrail = new List<Vector3>();
        /// <summary>
        /// Count of points accepted for the current attempt; the next batch must start at exactly
        /// this offset.
        /// </summary>
        private static int _trailOffset;
        /// <summary>
        /// Unscaled time before which ShowLoadedTrail skips its scan, giving one scan per 0.25 s at
        /// most.
        /// </summary>
        private static float _nextTrail;

        internal static void Tick(Player player) {
            HuntSnapshot state = BloodHuntClient.Here ? BloodHuntClient.Current : null;
            // A finished hunt counts as no hunt, so Prepare removes its pins and tracks.
            if (state != null && state.Phase == HuntPhase.Finished) {
                state = null;
            }
            Prepare(state);

            SEMan manager = player.GetSEMan();
            // Pins stay for any unfinished hunt, but the status effect exists only while the hunt
            // is Active and the player is alive.
            if (state == null || state.Phase != HuntPhase.Active || player.IsDead()) {
                if (manager.HaveStatusEffect(EffectHash)) {
                    manager.RemoveStatusEffect(EffectHash, true);
                }
                return;
            }
            if (!player.IsTeleporting()) {
                ShowLoadedTrail();
            }
            // The template is built once and reused; HideAndDontSave keeps it out of saved scenes
            // and away from unused-asset unloading.
            if (_effect == null) {
                _effect = ScriptableObject.CreateInstance<StatusEffect>();
                _effect.name = EffectName;
                _effect.m_name = "$vampirizm_hunt_title";
                _effect.m_icon = Items.ItemVisuals.LoadIcon("blood_altar");
                _effect.hideFlags = HideFlags.HideAndDontSave;
            }

            // Reuses the running effect or adds one; if adding yields null there is nothing to
            // update this time.
            StatusEffect active = manager.GetStatusEffect(EffectHash) ?? manager.AddStatusEffect(_effect);
            if (active == null) {
                return;
            }
            // Floors the time to live at 0.1, so a remaining time of 0 still gives 0.1 rather than
            // zero.
            active.m_ttl = Mathf.Max(0.1f, BloodHuntClient.Remaining);
            active.SetDuration(0f);
            active.m_tooltip = BloodHuntClient.Text("progress", state.Kills.ToString(), state.Definition.Count.ToString());
        }

        internal static void Track(string attempt, Vector3 surface) {
            // Marks for another attempt or a hunt that is not Active are dropped; Prepare runs
            // first so a new attempt starts from cleared tracks.
            if (!IsCurrent(attempt)) {
                return;
            }
            Prepare(BloodHuntClient.Current);
            EmitTrack(surface);
        }

        internal static int TrailOffset(string attempt) {
            // Any other attempt reads as offset 0.
            return _attempt == attempt ? _trailOffset : 0;
        }

        internal static void ReceiveTrail(string attempt, ZPackage points) {
            // The package holds an int offset, an int count, then count pairs of floats (x, z), so
            // it is at least 8 bytes.
            if (!IsCurrent(attempt) || points.Size() < 8) {
                return;
            }
            Prepare(BloodHuntClient.Current);
            int offset = points.ReadInt();
            int count = points.ReadInt();
            // A batch out of order, outside 1..TrailBatchSize, or of the wrong length is discarded
            // whole; for example 3 points must be exactly 8 + 24 = 32 bytes.
            if (offset != _trailOffset || count < 1 || count > BloodHuntNetwork.TrailBatchSize || points.Size() != 8 + count * 8) {
                return;
            }
            for (int i = 0; i < count; ++i) {
                PendingTrail.Add(new Vector3(points.ReadSingle(), 0f, points.ReadSingle()));
            }
            _trailOffset += count;
        }

        private static bool IsCurrent(string attempt) {
            return BloodHuntClient.Here && BloodHuntClient.Current.Phase == HuntPhase.Active && attempt == BloodHuntClient.Current.Id;
        }

        private static void ShowLoadedTrail() {
            // Waits until the throttle time passes, points are queued and the zone system exists.
            if (Time.unscaledTime < _nextTrail || PendingTrail.Count == 0 || ZoneSystem.instance == null) {
                return;
            }
            _nextTrail = Time.unscaledTime + 0.25f;
            // Walks backwards so that swapping the last element into slot i never skips an
            // unchecked point; order is not kept, and points in unloaded zones stay queued.
            for (int i = PendingTrail.Count - 1; i >= 0; --i) {
                Vector3 point = PendingTrail[i];
                if (ZoneSystem.instance.IsZoneLoaded(point)) {
                    Vector3 ground;
                    float liquidHeight;
                    // A loaded point is removed either way, but gets a mark only when the ground
                    // lookup succeeds and the liquid height is below 0.
                    if (BloodHuntTerrain.Ground(point, out ground, out liquidHeight) && liquidHeight < 0f) {
                        EmitTrack(ground);
                    }
                    PendingTrail[i] = PendingTrail[PendingTrail.Count - 1];
                    PendingTrail.RemoveAt(PendingTrail.Count - 1);
                }
            }
        }

        private static void Prepare(HuntSnapshot state) {
            // A new Minimap instance means the old pins belong to the old map, so everything is
            // rebuilt even for the same attempt.
            if (_attempt == (state != null ? state.Id : null) && _map == Minimap.instance) {
                return;
            }
            Reset();
            _map = Minimap.instance;
            _attempt = state != null ? state.Id : null;
            if (state == null || _map == null) {
                return;
            }
            // A 100-unit event area plus an animated, double-size event pin carrying the hunt
            // title.
            _area = _map.AddPin(state.Center, Minimap.PinType.EventArea, "", false, false);
            _area.m_worldSize = 100f;
            _pin = _map.AddPin(state.Center, Minimap.PinType.RandomEvent, BloodHuntClient.Title(state.Definition), false, false);
            _pin.m_animate = true;
            _pin.m_doubleSize = true;
        }

        private static void EmitTrack(Vector3 surface) {
            // Built lazily; with no material nothing is emitted and the next call tries again.
            if (_tracks == null) {
                Material material = GetTrackMaterial();
                if (material == null) {
                    return;
                }
                _tracks = new GameObject("Vampirizm blood tracks").AddComponent<ParticleSystem>();
                // Cleared before setup, and emission and shape are disabled below, so particles
                // appear only through Emit; world space, unscaled time and AlwaysSimulate let
                // marks fade on their 90 s schedule even off screen.
                _tracks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = _tracks.main;
                main.loop = true;
                main.startLifetime = 90f;
                main.startSpeed = 0f;
                main.startSize3D = true;
                main.startSizeX = 0.66f;
                main.startSizeY = TrackHeight;
                main.startSizeZ = 1f;
                main.startColor = new Color(1f, 0.18f, 0.22f, 0.55f);
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.useUnscaledTime = true;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                main.maxParticles = 2400;
                ParticleSystem.EmissionModule emission = _tracks.emission;
                emission.enabled = false;
                ParticleSystem.ShapeModule shape = _tracks.shape;
                shape.enabled = false;
                ParticleSystem.ColorOverLifetimeModule color = _tracks.colorOverLifetime;
                color.enabled = true;
                Gradient alpha = new Gradient();
                // Alpha goes from full at birth to 0.82 at 65 % of life and to 0 at death, scaling
                // the 0.55 start alpha.
                alpha.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.82f, 0.65f), new GradientAlphaKey(0f, 1f) });
                color.color = alpha;
                ParticleSystemRenderer renderer = _tracks.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = material;
                renderer.renderMode = ParticleSystemRenderMode.VerticalBillboard;
                _tracks.Play();
            }

            // Lifts the billboard centre 0.675 above the surface point.
            _tracks.Emit(new ParticleSystem.EmitParams { position = surface + Vector3.up * 0.675f }, 1);
        }

        private static Material GetTrackMaterial() {
            if (_trackMaterial != null) {
                return _trackMaterial;
            }
            // Prefers the Sprites/Default shader; otherwise a copy of the splash material,
            // configured by the rage effect helper.
            Shader unlit = Shader.Find("Sprites/Default");
            if (unlit != null && unlit.isSupported) {
                _trackMaterial = new Material(unlit);
            } else {
                Material source = Abilities.BloodSplashEffect.GetMaterial();
                if (source == null) {
                    return null;
                }
                _trackMaterial = new Material(source);
                Visuals.BloodRageEffectMaterial.Configure(_trackMaterial);
            }
            _trackMaterial.name = "Vampirizm blood trail";
            _trackTexture = new Texture2D(32, 64, TextureFormat.RGBA32, false) { name = "Vampirizm blood trail" };
            _trackTexture.wrapMode = TextureWrapMode.Clamp;
            _trackTexture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[32 * 64];
            // Builds a 32x64 alpha mask: taper fades in over the lowest eighth of rows and out
            // over the top quarter, across is 1 at the centre column and 0 at both edges; for
            // example column 0 or row 0 gives alpha 0, while row 32 gives taper 1.
            for (int y = 0; y < 64; ++y) {
                float along = y / 63f;
                float taper = Mathf.SmoothStep(0f, 1f, along * 8f) * Mathf.SmoothStep(0f, 1f, (1f - along) * 4f);
                for (int x = 0; x < 32; ++x) {
                    float across = 1f - Mathf.Abs(x / 31f * 2f - 1f);
                    float edge = Mathf.Pow(Mathf.SmoothStep(0f, 1f, across), 1.25f);
                    pixels[y * 32 + x] = new Color(1f, 1f, 1f, edge * taper);
                }
            }
            _trackTexture.SetPixels(pixels);
            // Uploads without mipmaps and marks the texture no longer readable, dropping its CPU
            // copy.
            _trackTexture.Apply(false, true);
            _trackMaterial.mainTexture = _trackTexture;
            _trackMaterial.mainTextureScale = Vector2.one;
            _trackMaterial.mainTextureOffset = Vector2.zero;
            return _trackMaterial;
        }

        /// <summary>
        /// Removes the pins from the map they were added to, destroys the particle object, material
        /// and texture, and clears the trail queue and offset.
        /// </summary>
        internal static void Reset() {
            if (_map != null) {
                if (_area != null) {
                    _map.RemovePin(_area);
                }
                if (_pin != null) {
                    _map.RemovePin(_pin);
                }
            }
            if (_tracks != null) {
                global::UnityEngine.Object.Destroy(_tracks.gameObject);
            }
            if (_trackMaterial != null) {
                global::UnityEngine.Object.Destroy(_trackMaterial);
            }
            if (_trackTexture != null) {
                global::UnityEngine.Object.Destroy(_trackTexture);
            }
            PendingTrail.Clear();
            _trailOffset = 0;
            _nextTrail = 0f;
            _pin = _area = null;
            _map = null;
            _attempt = null;
            _tracks = null;
            _trackMaterial = null;
            _trackTexture = null;
        }
    }
}
