// Stand-in for the game's small world components: ZSFX (a sound effect's clips) and StaticTarget (a thing AI can attack).
using UnityEngine;

public partial class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
}

public partial class StaticTarget : MonoBehaviour
{
    /// <summary>The middle of the target's colliders, or its position without any.</summary>
    public Vector3 GetCenter()
    {
        Collider[] colliders = GetComponentsInChildren<Collider>();
        if (colliders.Length == 0) return transform.position;
        Bounds bounds = colliders[0].bounds;
        foreach (Collider collider in colliders) bounds.Encapsulate(collider.bounds);
        return bounds.center;
    }
}
