// Stand-in for UGUI's UnityEngine.EventSystems.UIBehaviour: the base of UI components, whose engine messages
// subclasses may override.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }

        protected virtual void OnEnable() { }

        protected virtual void OnDisable() { }
    }
}
