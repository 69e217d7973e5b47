/*
 * Scrolls a texture on this renderer's own material at uvSpeed units per second. The property ID
 * is cached in Start, and each component of the offset is wrapped back toward the 0 to 1 range.
 */
using UnityEngine;

public class UVCrawler : MonoBehaviour
{
    public string textureName = "_MainTex";
    public Vector2 uvSpeed = new Vector2(1f, 1f);

    private Material material;
    private int textureId;

    private Vector2 uvOffset = new Vector2(0f, 0f);
	
    void Start ()
    {
        textureId = Shader.PropertyToID(textureName);
        var rend = GetComponent<Renderer>();
        material = rend.material;
	}
	
	void Update ()
    {
        float dt = Time.deltaTime;

        uvOffset += dt * uvSpeed;
        // Each wrap moves the value by one step only: x at 0.9 plus a frame step of 0.2 gives 1.1,
        // which becomes 0.1.
        if (uvOffset.x < 0f) uvOffset.x += 1f;
        if (uvOffset.x > 1f) uvOffset.x -= 1f;
        if (uvOffset.y < 0f) uvOffset.y += 1f;
        if (uvOffset.y > 1f) uvOffset.y -= 1f;

        material.SetTextureOffset(textureId, uvOffset);
	}
}
