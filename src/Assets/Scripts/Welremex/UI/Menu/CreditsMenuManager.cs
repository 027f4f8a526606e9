/*
 * Loads credits.png into a texture on enable, shows it in the RawImage, and destroys the texture
 * on disable.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class CreditsMenuManager : MonoBehaviour
{
  [SerializeField]
  RawImage image;
  Texture2D text;

  void OnEnable()
  {
    // Unity's null check treats a destroyed texture as null, so each new enable loads the image
    // again.
    if (text == null)
    {
      text = new Texture2D(1, 1);
      text.LoadImage(File.ReadAllBytes("gamedata/textures/credits.png"), true);
      image.texture = text;
    }
  }

  void OnDisable()
  {
    Destroy(text);
  }
}
