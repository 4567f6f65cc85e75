// Stand-in for uGUI (UnityEngine.UI): a Slider and a Text that keep their values. Nothing is drawn.
namespace UnityEngine.UI
{
    public class Slider : Behaviour
    {
        public float value { get; set; }
        public float maxValue { get; set; } = 1f;
    }

    public class Text : Behaviour
    {
        public string text { get; set; }
    }
}
