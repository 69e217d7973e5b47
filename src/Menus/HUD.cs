/*
 * In-race HUD screen holding the player's widgets, elimination info, remaining-time widget and
 * minimap. Its GameObject is enabled before base activation and disabled once fade-out ends, so it
 * is hidden whenever the screen is off.
 */
using UnityEngine;
using UnityEngine.UI;

using Shared;
using Shared.Maths;

namespace Menus
{
    public class HUD : BaseInGameScreen
    {
        public override InGameScreenType Type { get { return InGameScreenType.HUD; } }
        public Sprite[] racePosTextures;
        public Sprite[] powerUpTextures;
        [Header("Anim Config")]
        public float posChangeAnimDuration = 2.0f;
        public float maxPosChangeScale = 1.2f;
        public InterpolationType posChangeAnimInterpType = InterpolationType.EaseOut3;
        public float lapTimeFadeInTime = 0.2f;
        public float lapTimeDuration = 2.0f;
        public float lapTimeFadeOutTime = 1.0f;

        public PlayerHUD player1HUD;
        public EliminationInfoWidget eliminationInfo;
        public TimeLeftToFinishRaceWidget timeLeftToFinishRaceWidget;
        public MiniMapWidget minimap;

        protected RaceManager raceMgr;

        public RaceManager RaceMgr { get { return raceMgr; } internal set { raceMgr = value; } }

        /// <summary>
        /// The minimap is set up only once and receives whatever RaceMgr holds at that moment, so
        /// RaceMgr should be assigned before Init runs.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            if(!minimap.Initialized)
                minimap.Init(this, raceMgr);
        }

        public override void ActivateScreen()
        {
            gameObject.SetActive(true);
            base.ActivateScreen();
        }

        protected override void FinishFadingOut()
        {
            base.FinishFadingOut();
            gameObject.SetActive(false);
        }
    }
}
