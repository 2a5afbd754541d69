/*
 * Animates an orb item: its light pulses between intensity 1.1 and 1.9, the orb spins 25 degrees a
 * second, and it bobs 0.03 units only when it sits under an ItemDrop.
 */
using System;
using UnityEngine;

namespace Vampirizm.Items
{
    internal sealed class OrbGlow : MonoBehaviour
    {
        /// <summary>
        /// Serialized so the references set by Setup carry over when the object is instantiated.
        /// </summary>
        [SerializeField] private Transform _orb;
        [SerializeField] private Light _light;
        private Vector3 _rest;
        private bool _dropped;
        private float _phase;

        internal void Setup(Transform orb, Light light) { _orb = orb; _light = light; }

        private void Start()
        {
            if (_orb != null) _rest = _orb.localPosition;
            _dropped = GetComponentInParent<ItemDrop>() != null;
            // A random phase keeps several orbs out of step.
            _phase = UnityEngine.Random.Range(0f, 10f);
        }

        private void Update()
        {
            float t = Time.time + _phase;
            if (_light != null) _light.intensity = 1.5f + 0.4f * Mathf.Sin(t * 2.2f);
            if (_orb == null) return;
            _orb.Rotate(0f, 25f * Time.deltaTime, 0f, Space.Self);
            if (_dropped) _orb.localPosition = _rest + Vector3.up * (0.03f * Mathf.Sin(t * 1.6f));
        }
    }
}
