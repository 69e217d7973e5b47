/*
 * Shows the race start countdown. UpdateSprite sets one of the four images, resizes the image to
 * it and restarts a shared timer. Each frame ScreenUpdate uses that timer to shrink the image from
 * iniScale to finalScale and fade it out. Once the scale time passes, the screen can optionally
 * close itself.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Shared.Maths;

namespace Menus
{
    public class CountdownScreen : BaseInGameScreen
    {
        public override InGameScreenType Type { get { return InGameScreenType.CountdownScreen; } }
        
        public Image countdownTexture;

        /// <summary>
        /// When set, the screen switches to Invalid as soon as the timer passes scaleDownTime.
        /// </summary>
        private bool deactivateAtEndOfScaleAnim = false;
        public bool DeactivateAtEndOfScaleAnim { get { return deactivateAtEndOfScaleAnim; } set { deactivateAtEndOfScaleAnim = value; } }
        public enum CountdownSpriteType
        {
            Three,
            Two,
            One,
            Go,

            /// <summary>
            /// Follows the four real sprites, so its value equals their count; it maps to no
            /// sprite.
            /// </summary>
            Count
        }

        // Scale Anim
        public bool doScaleAnim = true;
        public Vector3 iniScale = new Vector3(1.2f, 1.2f, 1.2f);
        public Vector3 finalScale = new Vector3(1.0f, 1.0f, 1.0f);
        public float scaleDownTime = 2.0f;
        public InterpolationType scaleInterpType;

        // Alpha Anim
        public bool doAlphaAnim = true;
        public float iniAlpha = 1.0f;
        public float finalAlpha = 0.0f;
        public InterpolationType alphaInterpType = InterpolationType.EaseOut3;
        public float timeInScaleAnimToStartAlpha = 0.5f;

        // Sprites
        public Sprite threeTex;
        public Sprite twoTex;
        public Sprite oneTex;
        public Sprite goTex;

        private float scaleTimer = 0.0f;
        private CountdownSpriteType currSprite;

        public CountdownSpriteType CurrSprite { get { return currSprite; } }

        public override void ActivateScreen()
        {
            base.ActivateScreen();

            UpdateSprite(CountdownSpriteType.Three);
        }

        protected override void ScreenUpdate()
        {
            float dt = Time.deltaTime;
            scaleTimer += dt;

            if(doScaleAnim)
            {
                float t = Mathf.Clamp01(scaleTimer / scaleDownTime);
                float interpedT = BasicInterpolation.Interpolate(scaleInterpType, t);
                countdownTexture.transform.localScale = Vector3.Lerp(iniScale, finalScale, interpedT);
            }

            if(doAlphaAnim)
            {
                // The fade starts timeInScaleAnimToStartAlpha seconds in and ends with the scale:
                // with 2 s and 0.5 s, a timer of 1.25 gives t = 0.75 / 1.5 = 0.5.
                float t = Mathf.Clamp01((scaleTimer - timeInScaleAnimToStartAlpha) / (scaleDownTime - timeInScaleAnimToStartAlpha));
                float interpedT = BasicInterpolation.Interpolate(alphaInterpType, t);
                float alpha = 1.0f - interpedT;
                countdownTexture.color = new Color(1.0f, 1.0f, 1.0f, alpha);
            }

            if(deactivateAtEndOfScaleAnim && scaleTimer > scaleDownTime)
            {
                manager.ChangeScreen(InGameScreenType.Invalid);
            }
        }

        /// <summary>
        /// Resetting the scale and timer here makes each new number restart both animations from
        /// the start.
        /// </summary>
        public void UpdateSprite(CountdownSpriteType sprite)
        {
            currSprite = sprite;
            Sprite spriteToUse = null;
            switch(sprite)
            {
                case CountdownSpriteType.Three: spriteToUse = threeTex; break;
                case CountdownSpriteType.Two: spriteToUse = twoTex; break;
                case CountdownSpriteType.One: spriteToUse = oneTex; break;
                case CountdownSpriteType.Go: spriteToUse = goTex; break;
            }
            countdownTexture.sprite = spriteToUse;
            countdownTexture.SetNativeSize();
            countdownTexture.transform.localScale = iniScale;
            scaleTimer = 0.0f;
        }
    }
}
