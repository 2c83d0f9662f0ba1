/*
 * Stand-in for UnityEngine.Events: actions and events whose listeners run when the host (or a
 * control's own setter) invokes them.
 */
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { _listeners.Add(call); }
        public void RemoveAllListeners() { _listeners.Clear(); }
        public void Invoke() { foreach (UnityAction call in _listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { _listeners.Add(call); }
        public void RemoveAllListeners() { _listeners.Clear(); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in _listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Empty in this stub; Unity's UIBehaviour declares virtual message methods and IsActive.
    /// </summary>
    public class UIBehaviour : MonoBehaviour { }
}
