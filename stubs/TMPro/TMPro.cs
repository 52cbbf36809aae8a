// Stand-in for TextMesh Pro (TMPro), written for this project: texts and the input field keep their
// values; the example prints the texts on screen.
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        string content = "";
        public virtual string text { get => content; set => content = value ?? ""; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        string content = "";
        public UnityEvent<string> onValueChanged = new();
        public string text
        {
            get => content;
            set
            {
                value ??= "";
                if (value == content) return;
                content = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
