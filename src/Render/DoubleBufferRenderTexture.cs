/*
 * Creates and owns one HDR render texture, sized to the screen by default, and exposes it through
 * LastFrameImage for other components to read. Start builds it unless Init already ran, and
 * OnDestroy releases it and removes the registration made in Awake.
 */
using UnityEngine;
using Shared;

namespace Render
{
    
	public class DoubleBufferRenderTexture : MonoBehaviour
    {
        bool initialized;
   
        RenderTexture lastFrameImage;

        public bool Initialized { get { return initialized; } }
        public RenderTexture LastFrameImage { get { return lastFrameImage; } }

		void Awake()
        {
			ObjectTracker.RegisterObject<DoubleBufferRenderTexture>(this);
		}

		void OnDestroy()
		{
			ObjectTracker.UnregisterObject<DoubleBufferRenderTexture>(this);

			ReleaseRenderTargets();
		}

		void Start()
		{
			if (!Initialized)
			{
				Init();
			}
		}

		public void Init()
		{ 
			// Only the parameterless overload has this guard. Calling Init(width, height, ...)
			// directly always releases the current texture and builds a new one.
			if (initialized)
            { 
				return;
			}

			int width = Screen.width;
			int height = Screen.height;
			Init(width, height, true);
		}

		public void Init(int width, int height, bool enableMotionVectors)
		{
			// Release old render images
			ReleaseRenderTargets();

			RenderTextureFormat rttFormat = RenderTextureFormat.DefaultHDR;

			Logger.LogFormat(LogChannels.Render, "Creating last frame render target. Size {0}x{1}. Format = {2}",
				width, height, rttFormat);

			// The third argument asks for a 24-bit depth buffer. Mipmaps are generated
			// automatically, so the texture can be sampled at lower detail levels.
			lastFrameImage = new RenderTexture(width, height, 24, rttFormat);
			lastFrameImage.name = "Last Frame Render Target";
			lastFrameImage.useMipMap = true;
			lastFrameImage.autoGenerateMips = true;

            initialized = true;
		}

		void ReleaseRenderTargets()
		{
			// Just release anything that might have been created
			if (lastFrameImage != null)
			{
				lastFrameImage.Release();
				lastFrameImage = null;
			}
		}
    }
}
