// Stand-in for Unity's uGUI (Button, Text, Image), UnityEvent and TextMeshPro's TMP_Text, written
// from what the plugin and the host example call. A click on a Button invokes its listeners.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (var call in _listeners.ToArray()) call();
        }

        internal void CopyTo(UnityEvent other) => other._listeners.AddRange(_listeners);
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; private set; } = new ButtonClickedEvent();

        /// <summary>A cloned button keeps the original's listeners in an event of its own.</summary>
        internal override void OnCloned()
        {
            var copy = new ButtonClickedEvent();
            onClick.CopyTo(copy);
            onClick = copy;
        }
    }

    public class Text : MonoBehaviour
    {
        public string text { get; set; }
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
