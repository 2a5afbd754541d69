// Stand-in for the Unity engine's UnityEvent and UnityAction (listeners called in order).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract partial class UnityEventBase
    {
    }

    // Listeners added at run time; a copy made by Instantiate starts without them, as in Unity.
    public partial class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var call in _calls.ToArray()) call(); }
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var call in _calls.ToArray()) call(arg0); }
    }
}
