using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Loads a texture from a path into the <see cref="RawImage"/> of this object.
/// </summary>
[RequireComponent(typeof(RawImage))]
public class ImageLoader : MonoBehaviour
{
	[SerializeField]
	private string ImagePath;

	private void OnEnable ()
	{
		if (!string.IsNullOrEmpty(this.ImagePath))
		{
			// 1x1 placeholder; LoadImage resizes it to the file's image, and true marks it
			// non-readable.
			Texture2D myTexture = new Texture2D(1, 1);
			myTexture.LoadImage(File.ReadAllBytes(this.ImagePath), true);
			this.GetComponent<RawImage>().texture = myTexture;
		}
	}

	private void OnDisable ()
	{
		// Same guard as OnEnable, so only the texture this component created is destroyed.
		if (!string.IsNullOrEmpty(this.ImagePath))
		{
			GameObject.Destroy(this.GetComponent<RawImage>().texture);
		}
	}
}
