// Stand-in for the Unity engine's UnityEvents, UI and event system (UnityEngine.Events,
// UnityEngine.UI, UnityEngine.EventSystems), written for this project. UI has no layout here: the
// example presses a UI object by name.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        /// <summary>Listeners a scene sets in the inspector: RemoveAllListeners leaves them.</summary>
        protected List<Delegate> persistent = new(), runtime = new();
        public void RemoveAllListeners() => runtime.Clear();
        internal UnityEventBase Copy()
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.persistent = new List<Delegate>(persistent);
            copy.runtime = new List<Delegate>();
            return copy;
        }
        protected IEnumerable<Delegate> Listeners() { var all = new List<Delegate>(persistent); all.AddRange(runtime); return all; }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddPersistentListener(UnityAction call) => persistent.Add(call);
        public void AddListener(UnityAction call) => runtime.Add(call);
        public void RemoveListener(UnityAction call) => runtime.Remove(call);
        public void Invoke() { foreach (UnityAction a in Listeners()) a(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddPersistentListener(UnityAction<T0> call) => persistent.Add(call);
        public void AddListener(UnityAction<T0> call) => runtime.Add(call);
        public void RemoveListener(UnityAction<T0> call) => runtime.Remove(call);
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in Listeners()) a(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        Color graphicColor = Color.white;
        public virtual Color color { get => graphicColor; set => graphicColor = value; }
    }
    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        /// <summary>
        /// Any value is stored as given, whereas Unity clamps fillAmount to the range 0 to 1.
        /// </summary>
        public float fillAmount = 1f;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Image targetGraphic;
        /// <summary>
        /// Falls back to the object's own Image when no target is set, unlike Unity, which returns
        /// only the target graphic as an Image.
        /// </summary>
        public Image image { get => targetGraphic ? targetGraphic : GetComponent<Image>(); set => targetGraphic = value; }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new();
    }

    public class Slider : Selectable
    {
        /// <summary>
        /// Plain fields: changing a bound leaves value as it was, whereas Unity clamps value again
        /// to the new range.
        /// </summary>
        public float minValue, maxValue = 1f;
        float sliderValue;
        public UnityEvent<float> onValueChanged = new();
        public virtual float value
        {
            get => sliderValue;
            set
            {
                var v = Mathf.Clamp(value, minValue, maxValue);
                if (v == sliderValue) return;
                sliderValue = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}
