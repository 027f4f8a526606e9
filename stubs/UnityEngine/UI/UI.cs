// Stand-in for UnityEngine.UI (the Unity UI plug-in is not available here): widgets hold their values; nothing is drawn.
namespace UnityEngine.UI
{
	public class Graphic : MonoBehaviour
	{
	}

	public class Text : Graphic
	{
		public string text;
		public Font font;
		public bool supportRichText = true;
	}

	public class RawImage : Graphic
	{
		public Texture texture;
	}
}
