// A stand-in for the Unity engine's UnityEngine.UI, which no registry serves: only what the scripts use.
// A press comes from EngineHost.Press, as the UI's event system makes it.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public UnityEvent onClick { get; } = new UnityEvent();
        /// <summary>
        /// Only a flag here; Unity's setter also updates the button's visual state.
        /// </summary>
        public bool interactable { get; set; } = true;
    }
}
