/*
 * Spawns the one-shot Blood Rage activation burst, keeps short fading claw ribbons, draws a
 * delayed expanding ground ring with a red light, and grows chosen skeleton bones with essence
 * counts. The burst, ribbons and ring share one lazily built smoke material. Whichever of them
 * runs first builds it from the blood splash material, and every later caller reuses it. When that
 * source is null, the burst particles, ribbons and ring are not created. Transient objects destroy
 * themselves on timers or once empty, while the proportion scaler stays with one player and only
 * restores bone scales it still owns.
 */
using System.Collections.Generic;
using UnityEngine;
using Vampirizm.Abilities;
using Vampirizm.Audio;
using Vampirizm.Core;
using Vampirizm.Networking;
namespace Vampirizm.Visuals
{
    // Blood Rage activation is a coherent rupture: compact condensation, spreading pressure/smoke, then crimson spark impact.
    internal static class BloodRageActivationEffect
    {
        /// <summary>
        /// Cached for the lifetime of the static class: built once by SmokeMaterial and assigned as
        /// sharedMaterial by every burst, claw ribbon and pulse renderer.
        /// </summary>
        private static Material _smokeMaterial;
        /// <summary>
        /// The sound and the three hit copies play even when no blood material exists; only the
        /// particle bursts and the pulse depend on it.
        /// </summary>
        internal static void Play(Player player)
        {
            EffectSpawner.SpawnLocalSound("sfx_ghost_death", player.GetCenterPoint(), 1f, EmbeddedSounds.GetClip("rage_on"));
            var source=player.transform; var center=source.position+Vector3.up*1.25f;
            // side runs -1, 0, 1, giving three hits spaced 0.28 m along the player's right axis at
            // 1.25 m up. Each one is aimed outward to its side, tilted up and back; the middle one
            // has no sideways term and points only up and back.
            for(int side=-1;side<=1;side++)
            {
                Vector3 position=center+source.right*(side*.28f); Quaternion rotation=Quaternion.LookRotation(((source.right*side)+Vector3.up*.4f-source.forward).normalized);
                EffectSpawner.SpawnLocalCopy("vfx_BloodHit","slime",position,rotation,1.3f);
            }
            var material=BloodSplashEffect.GetMaterial(); if(material==null)return;
            // Both bursts hang off one root at the player's feet. Destroying it after 3 s removes
            // both, which outlasts the longest smoke life of 1.6 s plus its 0.08 s burst delay.
            var root=new GameObject("BloodRageActivation"){transform={position=source.position}}; var shared=SmokeMaterial(material);
            // 88 fast stretched sparks living 0.52–0.8 s. The small negative gravity makes them
            // drift upward.
            CreateBurst(root.transform,"CrimsonSparks",shared,88,.8f,.035f,.11f,2.4f,5.2f,new Color(1f,.025f,.055f,1f),-.25f,false);
            // 28 slow, translucent, camera-facing puffs living 1.04–1.6 s that swell as they age.
            CreateBurst(root.transform,"RisingBloodSmoke",shared,28,1.6f,.35f,.7f,.2f,.65f,new Color(.13f,.025f,.035f,.6f),-.12f,true);
            // The ring starts 0.32 s later, the same moment the sparks burst, 12 cm above the
            // feet, with a 3.4 m reach and a 1.2 camera shake.
            BloodRagePowerPulse.Play(source.position+Vector3.up*.12f,3.4f,1f,.32f,1.2f);
            Object.Destroy(root,3f);
        }
        /// <summary>
        /// Builds one non-looping emitter under parent. It fires a single burst of exactly count
        /// particles from a sphere; maxParticles equals count. Simulation is in world space, so
        /// particles stay where they were emitted as the root moves.
        /// </summary>
        private static void CreateBurst(Transform parent,string name,Material material,short count,float lifetime,float minSize,float maxSize,float minSpeed,float maxSpeed,Color tint,float gravity,bool smoke)
        {
            var go=new GameObject(name); go.transform.SetParent(parent,false); go.transform.localPosition=Vector3.up*(smoke?.65f:1.1f);
            // A freshly added ParticleSystem may already be playing. Stopping and clearing it
            // first lets duration be set, which Unity does not allow while the system plays.
            var particles=go.AddComponent<ParticleSystem>(); particles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=particles.main; main.duration=.4f; main.loop=false; main.playOnAwake=false; main.simulationSpace=ParticleSystemSimulationSpace.World;
            // Lifetimes range from 65% to 100% of lifetime, e.g. 0.8 gives 0.52–0.8 s.
            main.startLifetime=new ParticleSystem.MinMaxCurve(lifetime*.65f,lifetime); main.startSize=new ParticleSystem.MinMaxCurve(minSize,maxSize);
            main.startSpeed=new ParticleSystem.MinMaxCurve(minSpeed,maxSpeed); main.startRotation=new ParticleSystem.MinMaxCurve(0,Mathf.PI*2);
            main.startColor=tint; main.gravityModifier=new ParticleSystem.MinMaxCurve(gravity); main.maxParticles=count;
            // There is no continuous emission: one burst fires 0.08 s (smoke) or 0.32 s (sparks)
            // after Play.
            var emission=particles.emission; emission.rateOverTime=new ParticleSystem.MinMaxCurve(0); emission.SetBursts(new[]{new ParticleSystem.Burst(smoke?.08f:.32f,count)});
            var shape=particles.shape; shape.shapeType=ParticleSystemShapeType.Sphere; shape.radius=smoke?.65f:.4f;
            // The size multiplier eases from 0.5 to 2.2 for smoke, so puffs billow, and from 1 to
            // 0.1 for sparks, so they shrink away.
            var size=particles.sizeOverLifetime;size.enabled=true;size.size=new ParticleSystem.MinMaxCurve(1f,AnimationCurve.EaseInOut(0f,smoke?.5f:1f,1f,smoke?2.2f:.1f));
            // Colour stays white so startColor alone gives the tint. Alpha fades in to full at 12%
            // of life and back to zero at death.
            var gradient=new Gradient(); gradient.SetKeys(new[]{new GradientColorKey(Color.white,0f),new GradientColorKey(Color.white,1f)},new[]{new GradientAlphaKey(0f,0f),new GradientAlphaKey(1f,.12f),new GradientAlphaKey(0f,1f)});
            var color=particles.colorOverLifetime; color.enabled=true; color.color=new ParticleSystem.MinMaxGradient(gradient);
            var renderer=go.GetComponent<ParticleSystemRenderer>();renderer.sharedMaterial=material;
            // Sparks stretch along their velocity (length 1.4 plus 0.08 per unit of speed); smoke
            // is drawn as billboards.
            renderer.renderMode=smoke?ParticleSystemRenderMode.Billboard:ParticleSystemRenderMode.Stretch;renderer.lengthScale=1.4f;
            renderer.velocityScale=.08f;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
            // maxParticleSize is a fraction of the view, capping smoke at 8% and sparks at 2.5% so
            // close particles cannot fill the screen.
            renderer.minParticleSize=0;renderer.maxParticleSize=smoke?.08f:.025f;renderer.cameraVelocityScale=0;
            particles.Play();
        }
        // Soft textured smoke, not a white disc: softness is baked into the alpha channel.
        internal static Material SmokeMaterial(Material source)
        {
            // Once built, the cached material is returned whatever source is passed. A null source
            // before the first build returns null and leaves the cache empty, so a later call can
            // still build it.
            if(_smokeMaterial!=null)return _smokeMaterial;if(source==null)return null;
            var texture=new Texture2D(32,32,TextureFormat.RGBA32,false){name="BloodRageSmoke",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
            var pixels=new Color[1024];
            for(int y=0;y<32;y++)for(int x=0;x<32;x++){
                // d is the distance from the centre (15.5, 15.5), normalised so the edge midpoints
                // are 1. alpha is (1 - d)² clamped: d = 0.5 gives 0.25, and the corners, beyond 1,
                // give 0.
                float distance=new Vector2((x-15.5f)/15.5f,(y-15.5f)/15.5f).magnitude;
                float alpha=Mathf.Pow(Mathf.Clamp01(1f-distance),2f);
                pixels[y*32+x]=new Color(1,1,1,alpha);
            }
            // Passing makeNoLongerReadable as true uploads the texture and frees its CPU copy, so
            // its pixels cannot be written again.
            texture.SetPixels(pixels);texture.Apply(false,true);
            // Copies the source's shader and settings, swaps in the soft mask, then forces alpha
            // blending through Configure.
            _smokeMaterial=new Material(source){name="BloodRageSmoke",mainTexture=texture,mainTextureScale=Vector2.one,mainTextureOffset=Vector2.zero};
            BloodRageEffectMaterial.Configure(_smokeMaterial);return _smokeMaterial;
        }
    }
    // The LineRenderer is deliberately unparented in world space: the player's own animation cannot stretch or invert it.
    [DefaultExecutionOrder(1000)]
    internal sealed class BloodRageClawTrail : MonoBehaviour
    {
        /// <summary>
        /// History layout: rows are claws (at most three) and columns are samples in time order,
        /// sharing one timestamp array. Any sample older than 0.16 s is dropped.
        /// </summary>
        private const int Capacity=48; private const float Lifetime=.16f;
        private readonly Vector3[,] _points=new Vector3[3,Capacity]; private readonly Vector3[] _tips=new Vector3[3];
        private readonly float[] _times=new float[Capacity]; private readonly LineRenderer[] _lines=new LineRenderer[3];
        /// <summary>
        /// _clawCount is the number of rows in use. _lastSample lets LateUpdate destroy a trail
        /// that is empty and has not been fed for longer than Lifetime.
        /// </summary>
        private int _count;private int _clawCount;private bool _stopped;private float _width;private float _lastSample;
        /// <summary>
        /// Returns null without a graphics device or when no smoke material can be built. Otherwise
        /// it returns a root with three local-space LineRenderers whose positions Draw writes
        /// relative to that root.
        /// </summary>
        internal static BloodRageClawTrail Create(bool heavy)
        {
            if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null)return null;
            var material=BloodRageActivationEffect.SmokeMaterial(BloodSplashEffect.GetMaterial());if(material==null)return null;
            var root=new GameObject("BloodRageClawRibbons");var trail=root.AddComponent<BloodRageClawTrail>();trail._width=heavy?.045f:.032f;trail._lastSample=Time.time;
            for(int c=0;c<trail._lines.Length;c++){
                var go=new GameObject("Claw"+c);go.transform.SetParent(root.transform,false);var line=go.AddComponent<LineRenderer>();
            line.sharedMaterial=material;line.useWorldSpace=false;line.positionCount=0;line.numCapVertices=2;line.numCornerVertices=2;
                // Width tapers from 5% at the oldest point to full width at the newest.
                line.widthCurve=AnimationCurve.EaseInOut(0,.05f,1,1);line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows=false;line.generateLightingData=true;line.textureMode=LineTextureMode.Stretch;
                trail._lines[c]=line;
            }
            return trail;
        }
        /// <summary>
        /// Each stored sample is the world position of ClawTip in every claw's space. Only the
        /// first three claws are used.
        /// </summary>
        internal void Sample(IReadOnlyList<Transform> claws)
        {
            if(_stopped||claws==null||claws.Count==0)return;_lastSample=Time.time;int count=Mathf.Min(3,claws.Count);
            // A change in claw count drops the history, because old columns hold points for a
            // different set of claws.
            if(_clawCount!=count){ _count=0; }
            _clawCount=count;
            for(int claw=0;claw<count;claw++){
                // A destroyed claw ends the trail permanently.
                if(claws[claw]==null){Stop();return;}_tips[claw]=claws[claw].TransformPoint(BloodRageVisual.ClawTip);
            }
            Trim(); float distance=0;
            // distance is the largest squared move of any tip since the newest stored sample.
            if(_count>0){for(int claw=0;claw<count;claw++)distance=Mathf.Max(distance,(_tips[claw]-_points[claw,_count-1]).sqrMagnitude);}
            // A move of more than 3 m (9 when squared) is treated as a teleport. The trail
            // restarts instead of drawing a streak across the gap.
            if(distance>9f){_count=0;}
            // A move under 5 mm (0.000025 when squared) skips the sample, so points do not stack.
            // A full buffer drops its oldest sample to make room.
            if(_count>0&&distance<.000025f)return;if(_count==Capacity)RemoveFirst();
            // A fresh trail moves its root onto the first claw tip, which keeps the local offsets
            // written by Draw small.
            if(_count==0)transform.position=_tips[0];
            for(int claw=0;claw<count;claw++)_points[claw,_count]=_tips[claw];
            _times[_count++]=Time.time;
        }
        /// <summary>
        /// Stops sampling and destroys the trail after 0.21 s, just over Lifetime, so the remaining
        /// ribbon can fade first. LateUpdate may destroy it sooner once it is empty.
        /// </summary>
        internal void Stop(){_stopped=true;Destroy(gameObject,.21f);}
        /// <summary>
        /// DefaultExecutionOrder(1000) makes this run after default-order LateUpdates. It expires
        /// old samples, redraws, and destroys the trail once it is empty and either stopped or
        /// unfed for over 0.16 s.
        /// </summary>
        private void LateUpdate(){Trim();Draw();if(_count==0&&(_stopped||Time.time-_lastSample>Lifetime))Destroy(gameObject);}
        private void Trim(){while(_count>0&&Time.time-_times[0]>Lifetime)RemoveFirst();}
        /// <summary>
        /// Shifts every column one slot toward the front; only rows in use are moved.
        /// </summary>
        private void RemoveFirst(){_count--;for(int i=0;i<_count;i++){for(int claw=0;claw<_clawCount;claw++)_points[claw,i]=_points[claw,i+1];_times[i]=_times[i+1];}}
        private void Draw()
        {
            // The fade follows the age of the newest sample. A sample 0.08 s old gives alpha 0.5,
            // which halves both the end alpha and the width, so the ribbon dies out once sampling
            // stops.
            float alpha=_count>0?Mathf.Clamp01(1-(Time.time-_times[_count-1])/Lifetime):0;
            for(int c=0;c<_lines.Length;c++){
                // A line needs at least two points, and rows beyond the current claw count are
                // emptied. The oldest end is fully transparent.
                var line=_lines[c];line.positionCount=_count>1&&c<_clawCount?_count:0;line.startColor=new Color(.45f,.002f,.025f,0);
                line.endColor=new Color(1,.08f,.16f,.9f*alpha);line.widthMultiplier=_width*alpha;
                // Stored points are world positions. Subtracting the unrotated root's position
                // turns them into the line's local space.
                if(_count>=2&&c<_clawCount)for(int i=0;i<_count;i++)line.SetPosition(i,_points[c,i]-transform.position);
            }
        }
    }
    internal static class BloodRageEffectMaterial
    {
        /// <summary>
        /// Forces a material into transparent alpha blending. It clears every keyword, writes the
        /// blend, depth-write, depth-test and cull properties, tags the material Transparent and
        /// puts it in queue 3000.
        /// </summary>
        internal static void Configure(Material material)
        {
            material.shaderKeywords=System.Array.Empty<string>();
            material.SetFloat("_Mode",2);material.SetInt("_BlendOp",0);material.SetInt("_SrcBlend",5);
            material.SetInt("_DstBlend",10);material.SetInt("_ZWrite",0);material.SetInt("_ZTest",4);
            material.SetInt("_Cull",0);material.EnableKeyword("_ALPHABLEND_ON");material.SetOverrideTag("RenderType","Transparent");
            material.renderQueue=3000;
            // Tints are set to white so that particle and line vertex colours alone decide the
            // colour.
            if(material.HasProperty("_Color"))material.SetColor("_Color",Color.white);
            if(material.HasProperty("_TintColor"))material.SetColor("_TintColor",Color.white);
            // Gloss, metal and particle-shader features are zeroed only where the shader has them.
            foreach(string flag in new[]{"_Glossiness","_Metallic","_SoftParticlesEnabled","_CameraFadingEnabled","_DistortionEnabled"})
                if(material.HasProperty(flag))material.SetFloat(flag,0);
        }
    }
    /// <summary>
    /// Short-lived ground ring plus a red point light. Play creates it and Update drives it until
    /// the object's timed destruction.
    /// </summary>
    internal sealed class BloodRagePowerPulse : MonoBehaviour
    {
        private const float Duration=0.55f;
        private LineRenderer _ring;private Light _light;private float _began,_radius,_power,_shake;
        /// <summary>
        /// delay postpones the start. The object is destroyed at delay + 0.55 s, so the ring shows
        /// for one Duration. Nothing is created without a graphics device or the smoke material.
        /// </summary>
        internal static void Play(Vector3 position,float radius,float power,float delay=0,float shake=0)
        {
            if(SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null)return;
            var material=BloodRageActivationEffect.SmokeMaterial(BloodSplashEffect.GetMaterial());
            if(material==null)return;
            var root=new GameObject("BloodRagePressureWave");root.transform.position=position;
            var pulse=root.AddComponent<BloodRagePowerPulse>();pulse._began=Time.time+delay;pulse._radius=radius;pulse._power=power;pulse._shake=shake;
            pulse._ring=root.AddComponent<LineRenderer>();pulse._ring.sharedMaterial=material;pulse._ring.useWorldSpace=false;
            pulse._ring.loop=true;pulse._ring.positionCount=64;pulse._ring.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            // The ring stays hidden and the light dark until Update reaches the start time, so a
            // delayed pulse shows nothing early.
            pulse._ring.receiveShadows=false;pulse._ring.generateLightingData=true;pulse._ring.enabled=false;
            pulse._light=root.AddComponent<Light>();pulse._light.type=LightType.Point;pulse._light.color=new Color(1f,.025f,.055f);
            pulse._light.range=radius*2;pulse._light.shadows=LightShadows.None;pulse._light.intensity=0;
            Destroy(root,delay+Duration);
        }
        private void Update()
        {
            // raw is the fraction of Duration elapsed; it is negative while still in the delay.
            float raw=(Time.time-_began)/Duration;if(raw<0)return;
            // Shake is sent at most once: _shake is cleared on the first active frame, whether or
            // not a camera existed.
            if(_shake>0&&GameCamera.instance)GameCamera.instance.AddShake(transform.position,12,_shake,false);_shake=0;
            float progress=Mathf.Clamp01(raw);
            // Ease-out growth from 0.18 m to _radius by 1-(1-p)². At p = 0.5 the ring is 75% of
            // the way, about 2.6 m for a 3.4 m pulse, while alpha (1-p)² is 0.25.
            float ground=Mathf.Lerp(.18f,_radius,1-(1-progress)*(1-progress));
            float alpha=(1-progress)*(1-progress);
            _ring.enabled=true;
            // The width thins from 0.16 to 0.015, times power, as the ring spreads.
            _ring.widthMultiplier=Mathf.Lerp(.16f,.015f,progress)*_power;
            _ring.startColor=_ring.endColor=new Color(1.7f,.04f,.12f,alpha*.8f);
            // 64 points in the root's local XZ plane. The root is created unrotated, so the ring
            // lies flat.
            for(int i=0;i<64;i++){float angle=i*Mathf.PI*2/64;
                _ring.SetPosition(i,new Vector3(Mathf.Cos(angle)*ground,0,Mathf.Sin(angle)*ground));
            }
            _light.intensity=alpha*2.5f*_power;
        }
    }
    /// <summary>
    /// Per-player bone scaler. Bind picks up to eight bones tied to essence kinds, Apply enlarges
    /// them by 2% per essence, and Restore or Clear put back scales that are still the ones
    /// applied.
    /// </summary>
    internal sealed class BloodRageProportions
    {
        private readonly Player _player; private readonly List<BoneScale> _bones=new List<BoneScale>();
        /// <summary>
        /// Essence counts seen on the last Apply, compared against the network to detect changes.
        /// </summary>
        private readonly int[] _counts=new int[BloodEssenceProgression.Kinds.Length];
        internal BloodRageProportions(Player player){_player=player;}
        /// <summary>
        /// Looks up each slot through the humanoid Animator first, then by bone name. Binding order
        /// matters: ApplyNewScales measures later bones after earlier ones, starting with the
        /// spine, have been rescaled.
        /// </summary>
        internal void Bind(SkinnedMeshRenderer body)
        {
            var animator=_player.GetComponentInChildren<Animator>();var bones=body.bones;
            BindBone(animator,bones,HumanBodyBones.Spine,"Spine1",BloodEssenceKind.Berserker,true); BindBone(animator,bones,HumanBodyBones.LeftUpperArm,"LeftArm",BloodEssenceKind.Berserker,true);
            BindBone(animator,bones,HumanBodyBones.RightUpperArm,"RightArm",BloodEssenceKind.Berserker,true); BindBone(animator,bones,HumanBodyBones.Head,"Head",BloodEssenceKind.Serpent);
            BindBone(animator,bones,HumanBodyBones.LeftHand,"LeftHand",BloodEssenceKind.Bear); BindBone(animator,bones,HumanBodyBones.RightHand,"RightHand",BloodEssenceKind.Bear);
            BindBone(animator,bones,HumanBodyBones.LeftUpperLeg,"LeftUpLeg",BloodEssenceKind.Ulv); BindBone(animator,bones,HumanBodyBones.RightUpperLeg,"RightUpLeg",BloodEssenceKind.Ulv);
        }
        internal void Apply()
        {
            if(_bones.Count==0)return;
            bool changed=false,any=false;
            // Reads kinds 0 to 3. changed is set if any count differs from last time, and any is
            // set if at least one count is non-zero.
            for(int kind=0;kind<=3;kind++){int count=VampireNetwork.EssenceCount(_player,(BloodEssenceKind)kind);changed|=_counts[kind]!=count;_counts[kind]=count;any|=count>0;}
            // On a change, current scales are undone first so the new ratios are measured from
            // unscaled bones. New scales are applied only if some essence remains.
            if(changed){RestoreScales();if(any)ApplyNewScales();return;}
            // With counts unchanged, the stored scale is imposed again wherever other code has
            // overwritten the bone's local scale.
            foreach(var binding in _bones)if(binding.Scaled&&binding.Bone!=null&&binding.Bone.localScale!=binding.Applied)binding.Bone.localScale=binding.Applied;
        }
        private void ApplyNewScales()
        {
            // The first pass snapshots every bone's local scale and world axis lengths before any
            // bone changes.
            foreach(var binding in _bones)if(binding.Bone!=null){binding.Original=binding.Bone.localScale;binding.World=AxisLengths(binding.Bone.localToWorldMatrix);}
            // The second pass remeasures each bone's world axis lengths, which may now include a
            // parent's new scale, and divides that growth out. It then multiplies the non-length
            // axes, or all three when LengthAxis is -1, by factor. Example: 5 essences give factor
            // 1.1. If the parent made an arm 1.1 times longer in world x, the arm's x ratio is
            // 1/1.1 before its own factor applies.
            foreach(var binding in _bones)if(binding.Bone!=null){
                float factor=1+0.02f*_counts[(int)binding.Kind];
                Vector3 newWorld=AxisLengths(binding.Bone.localToWorldMatrix);
                Vector3 ratio=new Vector3(Ratio(binding.World.x,newWorld.x),Ratio(binding.World.y,newWorld.y),Ratio(binding.World.z,newWorld.z));
                for(int axis=0;axis<3;axis++)if(axis!=binding.LengthAxis)ratio[axis]*=factor;
                // Scaled records whether this bone now carries a scale different from its
                // original.
                binding.Applied=Vector3.Scale(binding.Original,ratio);binding.Scaled=binding.Applied!=binding.Original;
                if(binding.Scaled)binding.Bone.localScale=binding.Applied;
            }
        }
        /// <summary>
        /// Returns the index (0 x, 1 y, 2 z) of the largest-magnitude component, e.g. (0.1, 0.3,
        /// 0.05) gives 1.
        /// </summary>
        private static int DominantAxis(Vector3 direction)
        {
            return Mathf.Abs(direction.x)>Mathf.Abs(direction.y)?(Mathf.Abs(direction.z)>Mathf.Abs(direction.x)?2:0):(Mathf.Abs(direction.z)>Mathf.Abs(direction.y)?2:1);
        }
        /// <summary>
        /// World length of each local axis, which is the accumulated scale along it.
        /// </summary>
        private static Vector3 AxisLengths(Matrix4x4 matrix){return new Vector3(matrix.GetColumn(0).magnitude,matrix.GetColumn(1).magnitude,matrix.GetColumn(2).magnitude);}
        /// <summary>
        /// Ratio of old to new world length. A near-zero current length yields 1 instead of
        /// dividing by zero.
        /// </summary>
        private static float Ratio(float original,float current){return current>1e-4f?original/current:1;}
        /// <summary>
        /// Zeroing the counts makes the next Apply see a change whenever any essence is present, so
        /// scales are applied again.
        /// </summary>
        internal void Restore(){RestoreScales();System.Array.Clear(_counts,0,_counts.Length);}
        /// <summary>
        /// Only bones whose scale still equals the applied value are reset. A scale set by other
        /// code in the meantime is left alone.
        /// </summary>
        private void RestoreScales(){foreach(var binding in _bones){if(binding.Scaled&&binding.Bone!=null&&binding.Bone.localScale==binding.Applied)binding.Bone.localScale=binding.Original;binding.Scaled=false;}}
        /// <summary>
        /// Also drops every binding; Bind must run again before Apply has any effect.
        /// </summary>
        internal void Clear(){Restore();_bones.Clear();}
        private void BindBone(Animator animator,Transform[] bones,HumanBodyBones slot,string name,BloodEssenceKind kind,bool thickness=false)
        {
            Transform bone=animator!=null&&animator.isHuman?animator.GetBoneTransform(slot):null;
            if(bone==null)bone=System.Array.Find(bones,candidate=>candidate!=null&&candidate.name==name);
            if(bone==null)return;
            // A thickness bone keeps its length axis, the axis along which its first child sits.
            // For example, an arm whose child lies along local y keeps y unscaled. Other bones get
            // -1 and scale uniformly.
            int lengthAxis=thickness&&bone.childCount>0?DominantAxis(bone.GetChild(0).localPosition):-1;
            _bones.Add(new BoneScale{Bone=bone,Kind=kind,LengthAxis=lengthAxis});
        }
        private sealed class BoneScale { internal Transform Bone; internal BloodEssenceKind Kind; internal int LengthAxis; internal Vector3 Original,World,Applied; internal bool Scaled; }
    }
}
