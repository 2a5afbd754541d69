using UnityEngine;

namespace Vampirizm.Abilities.Orb
{
    /// <summary>
    /// One bat of an orb swarm. It has no mind of its own: the caster's BatSwarm sets its state
    /// and steers it each frame, and a bat nobody has claimed for a while despawns.
    /// </summary>
    internal sealed class SwarmBat : MonoBehaviour
    {
        private const float OrphanTime = 2f;

        private ZNetView _view;
        private Rigidbody _body;
        private Vector3 _velocity;
        private float _stateSince;
        private float _claimedAt;
        private bool _despawned;

        internal Character Character { get; private set; }

        internal Vector3 Position => transform.position;

        /// <summary>
        /// False once despawned, dead or destroyed.
        /// </summary>
        internal bool Alive => this != null && !_despawned && Character != null && !Character.IsDead();

        internal bool Leaving => State == BatState.Leave;

        internal BatState State { get; private set; }

        internal float StateTime => Time.time - _stateSince;

        /// <summary>
        /// Place in the swarm's layout: slot, angle around the centre in radians, ring radius,
        /// height above the centre and signed turn rate in radians per second.
        /// </summary>
        internal int Index { get; set; }
        internal float Phase { get; set; }
        internal float Radius { get; set; }
        internal float Height { get; set; }
        internal float Spin { get; set; }

        internal float NextDive { get; set; }
        internal float AbsorbReadyAt { get; set; }
        internal Character DiveTarget { get; set; }

        /// <summary>
        /// Flight direction while launching and leaving.
        /// </summary>
        internal Vector3 Heading { get; set; } = Vector3.forward;

        private void Awake()
        {
            Character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            if (_body != null)
            {
                _body.useGravity = false;
            }
            _stateSince = Time.time;
            _claimedAt = Time.time;
        }

        /// <summary>
        /// Entering a state restarts its timer, even when it is the same state.
        /// </summary>
        internal void SetState(BatState state)
        {
            State = state;
            _stateSince = Time.time;
        }

        /// <summary>
        /// Flies at the given world velocity and turns toward it. The velocity holds until the next
        /// call.
        /// </summary>
        internal void Steer(Vector3 velocity)
        {
            _velocity = velocity;
            if (_body != null)
            {
                _body.linearVelocity = velocity;
            }

            // Faces the flat direction of travel, and tells the creature so its own turning agrees;
            // hovering keeps the last facing.
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            if (flat.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.LookRotation(flat);
                Character.SetLookDir(flat);
            }
        }

        /// <summary>
        /// Called by the swarm every frame it tends the bat: the caster takes network ownership,
        /// so this client moves it, and the orphan timer restarts.
        /// </summary>
        internal void Claim()
        {
            _claimedAt = Time.time;
            if (_view != null && _view.IsValid() && !_view.IsOwner())
            {
                _view.GetZDO().SetOwner(ZNet.GetUID());
            }
        }

        /// <summary>
        /// Removes the bat once. A bat going home dissolves back into the blood with a flash; a
        /// cleared one vanishes at once.
        /// </summary>
        internal void Despawn(bool returnHome)
        {
            if (_despawned)
            {
                return;
            }
            _despawned = true;
            _velocity = Vector3.zero;

            if (returnHome)
            {
                OrbEffects.Flash(Position);
            }

            // The owner removes the networked object for everyone; a bat without a live network
            // object is destroyed locally.
            if (_view != null && _view.IsValid() && ZNetScene.instance != null)
            {
                if (_view.IsOwner())
                {
                    ZNetScene.instance.Destroy(gameObject);
                }
                return;
            }
            Destroy(gameObject);
        }

        private void FixedUpdate()
        {
            // Only the owning client flies the bat; other clients follow the synced position.
            if (_despawned || (_view != null && _view.IsValid() && !_view.IsOwner()))
            {
                return;
            }

            // The velocity is set again each physics step, so the body's own flight code cannot
            // slow it; a bat without a body is moved directly.
            if (_body != null)
            {
                _body.linearVelocity = _velocity;
            }
            else
            {
                transform.position += _velocity * Time.fixedDeltaTime;
            }
        }

        private void Update()
        {
            // A bat whose swarm is gone, for example after its caster logged out, leaves the world.
            if (!_despawned && Time.time - _claimedAt > OrphanTime && (_view == null || !_view.IsValid() || _view.IsOwner()))
            {
                Despawn(returnHome: false);
            }
        }
    }
}
