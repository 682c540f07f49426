// Stand-in for the TextMesh Pro text components (plain .NET replacement; not the plug-in; the text is kept, not drawn).
using UnityEngine.UI;

namespace TMPro {
	public abstract class TMP_Text : MaskableGraphic {
		public string text = "";
		public float fontSize = 36f;
	}

	public class TextMeshProUGUI : TMP_Text { }

	public class TextMeshPro : TMP_Text { }
}
