/*
 * Holds a string that the inspector edits as a multi-line text box.
 */
namespace Torvatra.LPW
{
    public class TextArea : UnityEngine.MonoBehaviour
    {
        [UnityEngine.TextArea]
        public string textContent = "";
    }
}
