// Stand-in for TextMeshPro (TMPro): a text component is its text.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
    }
}
