/*
 * Gives one player's stock body a vampire look: bluish eye pixels are recoloured red on a copied
 * skin texture, a red additive glow mesh skinned to the same bones is laid over the body, and two
 * small cone fangs are attached to the head bone. Update is meant to be called repeatedly; it
 * rebuilds everything when the body renderer or mesh changes and hides the glow and fangs in bat
 * form or invisibility. RestoreEyes and Clear destroy every created object and put the original
 * texture back. Any exception tears the look down and disables it for this instance for good.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Vampirizm.Visuals;

internal sealed class VampireAppearance
{
    private readonly Player _player;
    private SkinnedMeshRenderer _body;
    private Mesh _bodyMesh;
    private GameObject _fangs;
    private Mesh _fangMesh;
    private Material _fangMaterial;
    private Material _skin;
    /// <summary>
    /// Texture that was on _skin before the swap; RestoreEyes puts it back.
    /// </summary>
    private Texture _originalTexture;
    private Texture2D _redEyes;
    private Texture2D _eyeMask;
    private SkinnedMeshRenderer _eyeGlow;
    private Mesh _eyeMesh;
    private Material _eyeMaterial;
    private SoftReferenceableAssets.SoftReference<Material> _eyeTemplate;
    /// <summary>
    /// Guards the soft reference so RestoreEyes releases it once and only after it was taken.
    /// </summary>
    private bool _holdsEyeTemplate;
    /// <summary>
    /// Set after the first exception; from then on Update does nothing for this player.
    /// </summary>
    private bool _warned;

    internal VampireAppearance(Player player) => _player = player;

    internal void Update()
    {
        if (_warned)
            return;

        bool vampire = Networking.VampireNetwork.IsVampire(_player);
        if (!vampire)
        {
            // Losing vampire status removes fangs, glow and red eyes on the next call; on an empty
            // state Clear only resets fields.
            Clear();
            return;
        }

        var visuals = _player.GetComponent<VisEquipment>();
        var body = visuals != null ? visuals.m_bodyModel : null;
        if (body == null || body.sharedMesh == null)
            return; // Valheim has not created the body yet.

        var bodyName = body.sharedMesh.name;
        // Any other body mesh gets no appearance at all, since the eye UV region and fang offsets
        // below are fixed numbers.
        if (bodyName != "body" && bodyName != "bodyfem")
        {
            Clear();
            return;
        }

        try
        {
            // Fangs are built from this mesh's bind poses and the glow mesh is a copy of it, so a
            // new renderer or mesh means tearing both down and rebuilding.
            if (_body != body || _bodyMesh != body.sharedMesh)
            {
                Clear();
                _body = body;
                _bodyMesh = body.sharedMesh;
                CreateFangs(bodyName == "bodyfem");
            }

            // Runs on every call so a material or texture swap made by the game is noticed and the
            // red copy rebuilt.
            UpdateEyes();
            bool visible = body.enabled && !body.forceRenderingOff
                && !Networking.VampireNetwork.IsBatForm(_player)
                && !Networking.VampireNetwork.IsInvisible(_player);
            if (_eyeGlow != null)
            {
                // The glow overlay copies the body's blend shapes so it follows expressions.
                _eyeGlow.gameObject.SetActive(visible);
                _eyeGlow.localBounds = body.localBounds;
                // The glow mesh is instantiated from _bodyMesh, so both have the same blend shape
                // count and each index matches.
                for (int i = 0; i < _bodyMesh.blendShapeCount; i++)
                    _eyeGlow.SetBlendShapeWeight(i, body.GetBlendShapeWeight(i));
            }

            if (_fangs != null)
                _fangs.SetActive(visible);
        }
        catch (Exception ex)
        {
            // Clear also restores the original texture, so a failure leaves the body as it was.
            Clear();
            if (!_warned)
                Plugin.Warn("Vampire appearance unavailable: " + ex.Message);
            _warned = true;
        }
    }

    private void UpdateEyes()
    {
        var materials = _body.sharedMaterials;
        var material = materials.Length > 0 ? materials[0] : null;
        if (material == null || !material.HasProperty("_MainTex"))
            return;

        var current = material.GetTexture("_MainTex");
        // Red eyes are already in place; only the overlay may be missing, because CreateEyeGlow
        // returns early until the asset manager is ready.
        if (material == _skin && current == _redEyes && _redEyes != null)
        {
            if (_eyeGlow == null)
                CreateEyeGlow();
            return;
        }

        // The material or its texture changed; rebuild.
        RestoreEyes();
        if (current == null)
            return;

        _skin = material;
        _originalTexture = current;
        // ReadPixels reads from the active render texture, so the previous one is saved here and
        // restored in finally.
        var active = RenderTexture.active;
        var temporary = RenderTexture.GetTemporary(current.width, current.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        try
        {
            // Copy the pixels through a temporary render texture and edit the clone only.
            Graphics.Blit(current, temporary);
            RenderTexture.active = temporary;
            _redEyes = new Texture2D(current.width, current.height, TextureFormat.RGBA32, true)
            {
                name = "VampirizmRedEyes",
                filterMode = current.filterMode,
                wrapMode = current.wrapMode,
                anisoLevel = current.anisoLevel
            };
            _redEyes.ReadPixels(new Rect(0f, 0f, current.width, current.height), 0, 0);
            var pixels = _redEyes.GetPixels();
            // Starts all transparent black, so outside the eyes the mask adds nothing under
            // additive blending.
            var emissionPixels = new Color[pixels.Length];

            // Eye region of the humanoid body atlas UVs (0.45-0.51, 0.89-0.93).
            for (int y = Mathf.FloorToInt(current.height * 0.89f); y < Mathf.CeilToInt(current.height * 0.93f); y++)
            {
                // For a 1024x1024 texture this scans rows 911 to 952 and columns 460 to 522;
                // pixels are indexed row by row from the bottom.
                for (int x = Mathf.FloorToInt(current.width * 0.45f); x < Mathf.CeilToInt(current.width * 0.51f); x++)
                {
                    int i = y * current.width + x;
                    var c = pixels[i];
                    // Only bluish eye pixels are turned red.
                    if (c.b <= c.r * 1.15f || c.b <= c.g * 1.05f)
                        continue;

                    // Blue and red channels swap roles: a pixel (0.2, 0.3, 0.8) passes the test
                    // and becomes (0.68, 0.03, 0.03), while the mask keeps 0.8 as grey brightness.
                    pixels[i] = new Color(c.b * 0.85f, c.g * 0.10f, c.r * 0.15f, c.a);
                    emissionPixels[i] = new Color(c.b, c.b, c.b, 1f);
                }
            }
            _redEyes.SetPixels(pixels);
            // Rebuilds mipmaps and drops the CPU-side pixel copy, so this texture cannot be read
            // again.
            _redEyes.Apply(true, true);
            // This is the shared material, so every renderer using it shows the red eyes until
            // RestoreEyes switches back.
            material.SetTexture("_MainTex", _redEyes);

            _eyeMask = new Texture2D(current.width, current.height, TextureFormat.RGBA32, true)
            {
                name = "VampirizmEyeEmissionMask",
                filterMode = current.filterMode,
                wrapMode = current.wrapMode,
                anisoLevel = current.anisoLevel
            };
            _eyeMask.SetPixels(emissionPixels);
            _eyeMask.Apply(true, true);
        }
        finally
        {
            RenderTexture.active = active;
            RenderTexture.ReleaseTemporary(temporary);
        }

        CreateEyeGlow();
    }

    private void CreateEyeGlow()
    {
        // Without a mask or before assets are ready this returns quietly, and UpdateEyes retries
        // on a later call.
        if (_eyeMask == null || !AssetManager.Instance.IsReady())
            return;

        _eyeTemplate = AssetManager.Instance.GetSoftReference<Material>("BloodLightning_Splat");
        if (!_eyeTemplate.IsValid)
            return;

        // Set before loading so the reference is released even if the load or the shader check
        // below throws.
        _holdsEyeTemplate = true;
        var template = _eyeTemplate.Load() == SoftReferenceableAssets.LoadResult.Succeeded ? _eyeTemplate.Asset : null;
        // The throw reaches the catch in Update, which clears everything and disables the look for
        // this instance.
        if (template == null || template.shader == null || !template.shader.isSupported || template.shader.name != "Particles/Standard Unlit2")
            throw new InvalidOperationException("Eye glow shader could not be loaded.");

        _eyeMaterial = new Material(template) { name = "VampirizmEyeGlow" };
        // Drops the template's keywords so only the blending set up below applies.
        _eyeMaterial.shaderKeywords = Array.Empty<string>();
        _eyeMaterial.SetTexture("_MainTex", _eyeMask);
        // Copying the skin's scale and offset keeps the mask's eye pixels on the same spots as the
        // red texture.
        _eyeMaterial.SetTextureScale("_MainTex", _skin.GetTextureScale("_MainTex"));
        _eyeMaterial.SetTextureOffset("_MainTex", _skin.GetTextureOffset("_MainTex"));
        // Strong HDR red, additively blended over the eye sockets.
        _eyeMaterial.SetColor("_Color", new Color(3f, 0.015f, 0.025f, 1f));
        _eyeMaterial.SetFloat("_Mode", 4f);
        _eyeMaterial.SetInt("_BlendOp", (int)UnityEngine.Rendering.BlendOp.Add);
        _eyeMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        _eyeMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
        _eyeMaterial.SetInt("_ZWrite", 0);
        _eyeMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
        _eyeMaterial.EnableKeyword("_ALPHABLEND_ON");
        _eyeMaterial.SetOverrideTag("RenderType", "Transparent");
        _eyeMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

        // Push the overlay slightly outward along the normals.
        _eyeMesh = UnityEngine.Object.Instantiate(_bodyMesh);
        _eyeMesh.name = "VampirizmEyeGlow";
        var vertices = _eyeMesh.vertices;
        var normals = _eyeMesh.normals;
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] += normals[i].normalized * 0.00001f;
        _eyeMesh.vertices = vertices;
        _eyeMesh.subMeshCount = 1;
        _eyeMesh.colors = Array.Empty<Color>();

        var emitter = new GameObject("VampirizmEyeGlow")
        {
            layer = _body.gameObject.layer
        };
        emitter.transform.SetParent(_body.transform, false);
        _eyeGlow = emitter.AddComponent<SkinnedMeshRenderer>();
        _eyeGlow.sharedMesh = _eyeMesh;
        _eyeGlow.sharedMaterial = _eyeMaterial;
        // Sharing the body's bones and root makes the overlay deform with the skeleton.
        _eyeGlow.bones = _body.bones;
        _eyeGlow.rootBone = _body.rootBone;
        _eyeGlow.quality = _body.quality;
        _eyeGlow.updateWhenOffscreen = _body.updateWhenOffscreen;
        _eyeGlow.localBounds = _body.localBounds;
        _eyeGlow.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _eyeGlow.receiveShadows = false;
    }

    private void CreateFangs(bool female)
    {
        var bones = _body.bones;
        // The same index selects the bind pose and the bone the fangs are parented to, so both
        // arrays must line up.
        int headIndex = Array.FindIndex(bones, bone => bone != null && bone.name == "Head");
        if (headIndex < 0 || headIndex >= _bodyMesh.bindposes.Length)
        {
            Plugin.Warn("Cannot create vampire fangs: body mesh has no Head bind pose.");
            return;
        }

        var materials = _body.sharedMaterials;
        var material = materials.Length > 0 ? materials[0] : null;
        if (material == null)
        {
            Plugin.Warn("Cannot create vampire fangs: body material is unavailable.");
            return;
        }

        // Cloned from the body material so the fangs use the same shader, then repainted ivory.
        _fangMaterial = new Material(material) { name = "VampirizmIvory" };
        // Use a blank diffuse texture and drop all other textures.
        foreach (var property in _fangMaterial.GetTexturePropertyNames())
            _fangMaterial.SetTexture(property, property == "_MainTex" ? Texture2D.whiteTexture : null);
        var ivory = new Color(0.95f, 0.91f, 0.78f);
        foreach (var colorProperty in new[] { "_Color", "_SkinColor", "_SkinColor1", "_SkinColor2" })
            if (_fangMaterial.HasProperty(colorProperty))
                _fangMaterial.SetColor(colorProperty, ivory);
        _fangMaterial.DisableKeyword("_NORMALMAP");
        _fangMaterial.DisableKeyword("_EMISSION");
        if (_fangMaterial.HasProperty("_Glossiness"))
            _fangMaterial.SetFloat("_Glossiness", 0.3f);

        _fangs = new GameObject("VampirizmFangs")
        {
            layer = _body.gameObject.layer
        };
        // Parenting to the head bone makes the fangs move with the head without skinning.
        _fangs.transform.SetParent(bones[headIndex], false);

        // Fang points are transformed by the Head bind pose.
        var headToMesh = _bodyMesh.bindposes[headIndex];
        float forward = female ? 0.01804f : 0.01808f;
        float vertical = female ? -0.00142f : -0.00154f;
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // Side -1 and 1 mirror the two fangs left and right of centre.
        foreach (var side in new float[] { -1f, 1f })
        {
            var root = new Vector3(side * 0.00022f, vertical, forward);
            var tip = root + new Vector3(-side * 0.00001f, -0.000005f, -0.00024f);
            // A six-sided cone per fang.
            for (int i = 0; i < 6; i++)
            {
                // Each of the six segments spans 60 degrees of a slightly flattened ellipse around
                // the root.
                float a = i * Mathf.PI * 2f / 6f;
                float b = (i + 1) * Mathf.PI * 2f / 6f;
                var c0 = root + new Vector3(Mathf.Cos(a) * 0.00006f, Mathf.Sin(a) * 0.00005f, 0f);
                var c1 = root + new Vector3(Mathf.Cos(b) * 0.00006f, Mathf.Sin(b) * 0.00005f, 0f);
                // Per segment this adds a side triangle to the tip and a base triangle; no vertex
                // is shared, so the mesh has 2 × 6 × 6 = 72 vertices and RecalculateNormals gives
                // flat faces.
                foreach (var point in new[] { c0, tip, c1, root, c0, c1 })
                {
                    triangles.Add(vertices.Count);
                    vertices.Add(headToMesh.MultiplyPoint3x4(point));
                }
            }
        }
        _fangMesh = new Mesh
        {
            name = "VampirizmFangs",
            vertices = vertices.ToArray(),
            triangles = triangles.ToArray(),
            uv = new Vector2[vertices.Count]
        };
        _fangMesh.RecalculateNormals();
        _fangMesh.RecalculateBounds();
        _fangs.AddComponent<MeshFilter>().sharedMesh = _fangMesh;
        var renderer = _fangs.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _fangMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        Plugin.LogInfo($"Created vampire fangs using {_fangMaterial.shader.name} on {bones[headIndex].name} (head scale {bones[headIndex].lossyScale}).");
    }

    private void RestoreEyes()
    {
        if (_eyeGlow != null)
        {
            // Destroy takes effect later, so the overlay is hidden first to avoid it rendering
            // once more.
            _eyeGlow.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(_eyeGlow.gameObject);
        }
        if (_eyeMaterial != null) UnityEngine.Object.Destroy(_eyeMaterial);
        if (_eyeMesh != null) UnityEngine.Object.Destroy(_eyeMesh);
        if (_eyeMask != null) UnityEngine.Object.Destroy(_eyeMask);
        if (_holdsEyeTemplate)
            _eyeTemplate.Release();
        _eyeGlow = null; _eyeMaterial = null; _eyeMesh = null; _eyeMask = null;
        _holdsEyeTemplate = false; _eyeTemplate = default;

        // The original texture is put back only if the red copy is still set, so a texture the
        // game assigned since then is left alone.
        if (_skin != null && _redEyes != null && _skin.GetTexture("_MainTex") == _redEyes)
            _skin.SetTexture("_MainTex", _originalTexture);
        if (_redEyes != null) UnityEngine.Object.Destroy(_redEyes);
        _skin = null; _redEyes = null; _originalTexture = null;
    }

    internal void Clear()
    {
        RestoreEyes();
        if (_fangs != null)
        {
            _fangs.SetActive(false);
            UnityEngine.Object.Destroy(_fangs);
        }
        if (_fangMaterial != null)
            UnityEngine.Object.Destroy(_fangMaterial);
        if (_fangMesh != null)
            UnityEngine.Object.Destroy(_fangMesh);
        _fangs = null;
        _fangMesh = null;
        _fangMaterial = null;
        // Clearing the tracked body makes the next Update treat the body as new and rebuild fangs.
        _body = null;
        _bodyMesh = null;
    }
}
