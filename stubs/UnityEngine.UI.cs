/*
 * Stand-in for Unity's UI: a Text that holds what the panel shows and a Button whose onClick
 * listeners run when the host clicks it.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text;
        public Font font;
        public int fontSize;
        public Color color;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public class Button : MonoBehaviour
    {
        public bool interactable = true;
        public readonly ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            private readonly List<Action> _listeners = new List<Action>();
            public void AddListener(Action listener) => _listeners.Add(listener);
            public void Invoke() { foreach (Action listener in _listeners.ToArray()) listener(); }
        }
    }
}
