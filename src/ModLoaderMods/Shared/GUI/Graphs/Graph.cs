/*
 * Draws a scrolling bar chart into an RGB24 texture shown by the required RawImage. AddValue
 * paints into a raw byte buffer, and Update uploads that buffer only when a pixel has changed.
 * Update also rebuilds the texture whenever the RectTransform's floored size changes. Until that
 * first rebuild, sizeX is 0 and values are ignored.
 */
using UnityEngine;
using UnityEngine.UI;
[RequireComponent(typeof(RawImage))]
public class Graph : MonoBehaviour
{
    private int sizeX;
    private int sizeY;
    private int xIndex = 0;
    private bool changed = true;
    private RectTransform rectTransform;
    
    private byte[] usedPixels;
    private Texture2D usedTexture;

    public void AddValue(double percent)
    {
        if (sizeX == 0)
        {
            return;
        }

        if (percent >= 1.0)
        {
            percent = 1.0;
        }

        // The column index wraps at the width, so new data overwrites the oldest column.
        xIndex = (xIndex + 1) % sizeX;

        // this vertical bar is a little overkill, works well though
        int speerpunt = (xIndex + 1) % sizeX;

        // Example: with sizeY 60 and percent 0.5, rows 0 to 29 become black and rows 30 to 59
        // become white.
        int valuey = (int)(percent * sizeY);
        for (int i = 0; i < valuey; i++)
        {
            SetPixel(xIndex, i, 0, 0, 0);
            // The column ahead of the newest one is painted gray over its full height.
            SetPixel(speerpunt, i, 127, 127, 127);
        }

        for (int i = valuey; i < sizeY; i++)
        {
            SetPixel(xIndex, i, 255, 255, 255);
            SetPixel(speerpunt, i, 127, 127, 127);
        }
    }

    public void Start()
    {
        rectTransform = transform as RectTransform;
    }

    private void Resize()
    {
        sizeX = Mathf.FloorToInt(rectTransform.rect.width);
        sizeY = Mathf.FloorToInt(rectTransform.rect.height);
        // Making a new texture discards all plotted history.
        usedTexture = new Texture2D(sizeX, sizeY, TextureFormat.RGB24, false, false);
        usedTexture.name = "Graph texture";
        usedTexture.filterMode = FilterMode.Point;
        usedPixels = usedTexture.GetRawTextureData();
        GetComponent<RawImage>().texture = usedTexture;
    }

    public void Update()
    {
        if (sizeX != Mathf.FloorToInt(rectTransform.rect.width) || sizeY != Mathf.FloorToInt(rectTransform.rect.height))
        {
            Resize();
        }

        if (changed && usedTexture != null)
        {
            usedTexture.LoadRawTextureData(usedPixels);
            usedTexture.Apply(false, false);
            changed = false;
        }
    }

    private void SetPixel(int x, int y, byte r, byte g, byte b)
    {
        // Three bytes per pixel, in rows of sizeX: with sizeX 200, pixel (5, 2) starts at byte
        // (2*200+5)*3 = 1215.
        int p = (((y * this.sizeX) + x) * 3);
        this.usedPixels[p++] = r;
        this.usedPixels[p++] = g;
        this.usedPixels[p] = b;
        this.changed = true;
    }
}
