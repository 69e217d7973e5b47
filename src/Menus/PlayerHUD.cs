/*
 * Drives one player's in-race HUD. Each frame, Update polls the race manager and the assigned
 * LogicPlayer for race time, position, power-up, wrong-direction and respawn state, and refreshes
 * labels, sprites and small scale or alpha animations. Lap, missile and wreck changes arrive
 * instead through events on the player and its RaceCarDestruction, which are subscribed only while
 * the component is enabled and a player is set. Init must run before Update, because it finds the
 * parent HUD (which supplies the position and power-up sprites and the animation settings) and
 * reads the lap count and event type from GameSetupInfo.
 */
using UnityEngine;
using UnityEngine.UI;
using Shared.Inputs;
using Shared.Maths;
using Shared.Menus;
using Shared;
using TMPro;

namespace Menus
{
	public class PlayerHUD : MonoBehaviour
	{
		/// <summary>
		/// Timing for the pop-up info label: it fades in over fadeInTime, stays fully visible for
		/// duration, then fades out over fadeOutTime, all in seconds; TotalDuration is their sum,
		/// e.g. 0.5 + 2 + 0.5 = 3.
		/// </summary>
		protected struct LabelInfo
		{
			public string text;
			public float fadeInTime;
			public float duration;
			public float fadeOutTime;

			public float TotalDuration
			{
				get { return fadeInTime + duration + fadeOutTime; }
			}
		}

		/// <summary>
		/// State of the power-up icon animation; Invalid means no fade is running and the icon
		/// keeps whatever scale it last received.
		/// </summary>
		public enum PowerUpAnimType
		{
			Invalid = -1,

			FadeIn = 0,
			FadeOut = 1,

			Count
		}

		[Header("Time and Position Info")]
		public TextMeshProUGUI timeLabel;
		public TextMeshProUGUI lapsLabel;
		public UnityEngine.UI.Image posTexture;
		public TextMeshProUGUI lapTimeLabel;

		[Header("Power-Up Info")]
		public UnityEngine.UI.Image powerUpTexture;
		public UnityEngine.UI.Image powerUpTextureBackground;
		public float powerUpFadeDuration = 0.5f;
		public InterpolationType powerUpFadeInInterp = InterpolationType.ExpPosInOut;
		public InterpolationType powerUpFadeOutInterp = InterpolationType.ExpNegInOut;
		public IncomingMissileWarningWidget incomingMissileWarning;

		[Header("Wrong Direction")]
		public ActionButtonLabelWidget wrongDirectionMsg;
        public RespawnHUDMsg respawnHUDMsg;
        public float wrongDirButtonMaxScale = 1.25f;
		public float wrongDirButtonPeriod = 2.0f;
		public InterpolationType wrongDirButtonInterpType = InterpolationType.Sin;
		public float wrongDirFadeInDuration = 0.5f;

		// Init
		protected bool initialized = false;

		// Data
		protected string timeStr = "00:00.00";
		protected int totalLaps = 3;
		protected int currLap = -1;
		/// <summary>
		/// Seconds since the info label was shown; any negative value means no label is showing,
		/// and UpdateLapTimeLabel sets it back to -1 when the fade-out ends.
		/// </summary>
		protected float lapTimeLabelTimer = -1.0f;
		protected PowerUpType powerUp = PowerUpType.Invalid;

		// Race stuff
		protected HUD owner = null;
		protected LogicPlayer player = null;
		protected RaceType eventType;
		protected RaceManager raceMgr = null;
		protected int racePos = 0;
		protected int numPlayersStillInRace = 0;
		protected int numCarsWrecked = 0;
		/// <summary>
		/// Set when the race position changes; while true, the position sprite shrinks from the
		/// HUD's maxPosChangeScale back to 1.
		/// </summary>
		protected bool inPosChangeAnim = false;
		protected float posChangeAnimTimer = 0.0f;

		// Race event stuff
		protected LabelInfo labelInfo;

		// PowerUp Stuff
		protected float powerUpTimer = 0.0f;
		protected PowerUpAnimType powerUpAnim = PowerUpAnimType.Invalid;

		// Wrong dir stuff
		protected float wrongDirectionTimer = 0.0f;
		/// <summary>
		/// Every Graphic under the wrong-direction message, inactive ones included, cached by Init
		/// so their alpha can be faded together.
		/// </summary>
		protected Graphic[] wrongDirectionWidgets = null;

		
		// Properties
		public bool Initialized
		{
			get
			{
				return initialized;
			}
		}

		public LogicPlayer Player
		{
			get
			{
				return player;
			}

			// Unsubscribes from the old player before swapping, then subscribes to the new one
			// only while this component is active; otherwise OnEnable subscribes later. Setting
			// null just unsubscribes.
			set
			{
				if (player != value)
				{
					UnregisterPlayerAndRaceEvents();

					player = value;

					if (enabled && gameObject.activeInHierarchy == true)
					{
						RegisterPlayerAndRaceEvents();
					}
				}
			}
		}

		public int TotalLaps
		{
			get
			{
				return this.totalLaps;
			}

			set
			{
				if (value != this.totalLaps)
				{
					this.totalLaps = value;
					UpdateLapsLabel();
				}
			}
		}

		public int CurrLap
		{
			get
			{
				return this.currLap;
			}

			set
			{
				if (value != this.currLap)
				{
					this.currLap = value;
					UpdateLapsLabel();
				}
			}
		}

		public int NumCarsWrecked
		{
			get
			{
				return this.numCarsWrecked;
			}

			set
			{
				if (value != this.numCarsWrecked)
				{
					this.numCarsWrecked = value;
					UpdateLapsLabel();
				}
			}
		}

		public int RacePos
		{
			get
			{
				return this.racePos;
			}

			// A change also restarts the position sprite's pop animation before the laps label is
			// redrawn.
			set
			{
				if (this.racePos != value)
				{
					this.racePos = value;
					UpdateRacePosTexture(true);
					UpdateLapsLabel();
				}
			}
		}

		public PowerUpType PowerUp
		{
			get
			{
				return this.powerUp;
			}

			// UpdatePowerUpTexture assigns the backing field itself, after comparing the old and
			// new type to pick a fade-in or fade-out.
			set
			{
				if (this.powerUp != value)
				{
					UpdatePowerUpTexture(value);
				}
			}
		}
		
		/// <summary>
		/// Paired with OnDisable so handlers are attached only while the HUD is active;
		/// registration does nothing until a player is set.
		/// </summary>
		protected void OnEnable()
		{
			RegisterPlayerAndRaceEvents();
		}

		protected void OnDisable()
		{
			UnregisterPlayerAndRaceEvents();
		}

		void Start()
		{
			Init();
		}


		/// <summary>
		/// UpdateRacePos runs before the position animation, so a position change seen this frame
		/// starts its pop at full scale and shrinks from the next step. Every step reads player and
		/// owner, so Init must have run and Player must be set before the first frame.
		/// </summary>
		void Update()
		{
			float dt = Time.deltaTime;

			UpdateLapTimeLabel(dt);
			UpdateTimeString();
            UpdateRacePos();

            if (this.inPosChangeAnim == true)
            {
                UpdatePosChangeAnim(dt);
            }

			UpdatePowerUpAnim(dt);
			UpdateWrongDirectionMsg(dt);

            UpdateRespawnInfo();

            if (eventType == RaceType.Elimination)
            {
                if (this.numPlayersStillInRace != raceMgr.NumPlayersStillPlaying)
                {
                    UpdateLapsLabel();
                }
            }
		}

		/// <summary>
		/// Returns at once after the first call, so other code may call it before Start without the
		/// setup running twice. Sets totalLaps directly rather than through the property, then
		/// draws the laps label and the position sprite with no pop animation.
		/// </summary>
		public void Init()
		{
			if (initialized == true)
			{
				return;
			}

			owner = GetComponentInParent<HUD>();
			raceMgr = FindObjectOfType(typeof(RaceManager)) as RaceManager;

			GameSetupInfo gameSetupInfo = GameSetupInfo.Instance;

			totalLaps = gameSetupInfo.GetNumLaps();
            eventType = gameSetupInfo.eventSetup.eventType;

			lapTimeLabel.alpha = 0.0f;
			lapTimeLabel.gameObject.SetActive(false);

			UpdateLapsLabel();
			UpdateRacePosTexture(false);

			powerUpTexture.gameObject.SetActive(false);
			powerUp = PowerUpType.Invalid;

			// Keeps the missile warning hidden until the player is first targeted.
			HideIncomingMissileHUD(null);

			wrongDirectionMsg.gameObject.SetActive(false);
			wrongDirectionTimer = 0.0f;
			// includeInactive is true because the message was just deactivated; without it the
			// array would miss the hidden widgets.
			wrongDirectionWidgets = wrongDirectionMsg.GetComponentsInChildren<Graphic>(true);
			
			initialized = true;
		}

		/// <summary>
		/// Shows a countdown in the two destruction modes and elapsed race time otherwise,
		/// formatted as mm:ss.hh; e.g. 75.256 s gives minutes 1, seconds 15, hundredths
		/// floor(7525.6 % 100) = 25, so "01:15.25".
		/// </summary>
		public void UpdateTimeString()
		{
            // Check type of event
            RaceType eventType = GameSetupInfo.Instance.eventSetup.eventType;
            float raceTime = 0.0f;
            switch(eventType)
            {
                case RaceType.DestructionDerby:
                    raceTime = this.owner.RaceMgr.DestructionDerbyTimeLeft;
                    break;

                case RaceType.Destruction:
                    raceTime = this.owner.RaceMgr.DestructionTimeLeft;
                    break;

                default:
                    raceTime = this.owner.RaceMgr.RaceTime;
                    break;
            }
			int minutes   = Mathf.FloorToInt(raceTime / 60.0f);
			int seconds   = Mathf.FloorToInt(raceTime % 60.0f);
			int hundredth = Mathf.FloorToInt(raceTime * 100 % 100);

			this.timeStr = string.Format("{0:00}:{1:00}.{2:00}", minutes, seconds, hundredth);
			this.timeLabel.text = this.timeStr;
		}

		/// <summary>
		/// The text depends on the event: the wreck count in the two destruction modes,
		/// position/players left in Elimination, and lap/total laps otherwise. currLap starts at
		/// -1, so before the first lap event Max(1, 0) gives "1/3" with three laps, and currLap 2
		/// shows "3/3".
		/// </summary>
		protected void UpdateLapsLabel()
		{
            RaceType eventType = GameSetupInfo.Instance.eventSetup.eventType;
            string lapStr = "";
            switch(eventType)
            {
                case RaceType.DestructionDerby:
                    lapStr = string.Format("{0}", this.numCarsWrecked);
                    break;

                case RaceType.Destruction:
                    lapStr = string.Format("{0}", this.numCarsWrecked);
                    break;

                case RaceType.Elimination:
                    RaceManager raceMgr = Shared.ObjectTracker.GetObject<RaceManager>();
                    // Falls back to the setup's player count when no RaceManager is tracked;
                    // racePos is zero-based, hence the +1.
                    int numPlayersStillInRace = (raceMgr != null) ? raceMgr.NumPlayersStillPlaying : GameSetupInfo.Instance.players.Length;
                    lapStr = string.Format("{0}/{1}", (this.racePos + 1), numPlayersStillInRace);
                    break;

                default:
                    int displayLap = Mathf.Max(1, this.currLap + 1);
                    lapStr = string.Format("{0}/{1}", displayLap, this.totalLaps);
                    break;
            }
			this.lapsLabel.text = lapStr;
		}

		/// <summary>
		/// Assigning through RacePos means the sprite and laps label change only when the position
		/// really changes.
		/// </summary>
		protected void UpdateRacePos()
		{
			RaceManager raceMgr = this.owner.RaceMgr;
			if (raceMgr != null)
			{
				this.RacePos = raceMgr.GetCurrentRacePosition(this.player);
			}
		}

		/// <summary>
		/// racePos is clamped into the HUD's sprite array, so a position past its end shows the
		/// last sprite. With startPosChangeAnim the sprite starts at maxPosChangeScale and
		/// UpdatePosChangeAnim shrinks it; without it any running pop is cancelled at scale 1.
		/// </summary>
		protected void UpdateRacePosTexture(bool startPosChangeAnim)
		{
			int index = Mathf.Max(0, Mathf.Min(this.racePos, this.owner.racePosTextures.Length - 1));
			Sprite newPosTexture = this.owner.racePosTextures[index];
						
			this.posTexture.sprite = newPosTexture;
			this.posTexture.SetNativeSize();

			if (startPosChangeAnim == true)
			{
				this.inPosChangeAnim = true;
				this.posChangeAnimTimer = 0.0f;

				this.posTexture.transform.localScale = new Vector3(this.owner.maxPosChangeScale, this.owner.maxPosChangeScale, this.owner.maxPosChangeScale);
			}
			else
			{
				this.inPosChangeAnim = false;
				this.posTexture.transform.localScale = new Vector3(1, 1, 1);
			}
		}
		
		/// <summary>
		/// Scales from maxPosChangeScale down to 1 over posChangeAnimDuration, shaped by the HUD's
		/// interpolation type; e.g. with a 0.5 s duration, after 0.25 s the raw progress is 0.5
		/// before shaping. The flag clears once the timer reaches the duration, leaving the scale
		/// from the final, clamped step.
		/// </summary>
		protected void UpdatePosChangeAnim(float dt)
		{
			if (this.inPosChangeAnim == true)
			{
				this.posChangeAnimTimer += dt;
				float interpp = Mathf.Clamp01(this.posChangeAnimTimer / this.owner.posChangeAnimDuration);

				float newInterpp = BasicInterpolation.Interpolate(this.owner.posChangeAnimInterpType, interpp);

				float newScale = Mathf.Lerp(this.owner.maxPosChangeScale, 1, newInterpp);

				this.posTexture.transform.localScale = new Vector3(newScale, newScale, newScale);

				this.inPosChangeAnim = (this.posChangeAnimTimer < this.owner.posChangeAnimDuration);
			}
		}

		/// <summary>
		/// While the player faces the wrong way, the message is shown, its button sprite pulses in
		/// scale from 1 toward wrongDirButtonMaxScale once per wrongDirButtonPeriod, and all of its
		/// graphics fade in; it is hidden as soon as the player turns back.
		/// </summary>
		protected void UpdateWrongDirectionMsg(float dt)
		{
			bool activeInHierarchy = this.wrongDirectionMsg.gameObject.activeInHierarchy;
			bool isPlayerInWrongDir = this.player.InWrongDirection;

			if (isPlayerInWrongDir == true)
			{
				float alpha = 0.0f;

				// On the first wrong-way frame the message is activated with timer 0, scale 1 and
				// alpha 0, so the fade always starts from invisible.
				if (activeInHierarchy == false)
				{
					wrongDirectionMsg.gameObject.SetActive(true);

					this.wrongDirectionTimer = 0.0f;

					this.wrongDirectionMsg.buttonSprite.transform.localScale = new Vector3(1, 1, 1);
				}
				else
				{
					this.wrongDirectionTimer += dt;
					// Fraction of the current pulse period, which repeats; e.g. a 2 s period and a
					// 4.5 s timer give 0.25.
					float interpp = (this.wrongDirectionTimer % this.wrongDirButtonPeriod) / this.wrongDirButtonPeriod;

					float scaleInterpp;
					if (interpp > 0.5f)
					{
						scaleInterpp = BasicInterpolation.Interpolate(this.wrongDirButtonInterpType, 2 * interpp);
					}
					else
					{
						scaleInterpp = BasicInterpolation.Interpolate(this.wrongDirButtonInterpType, 2 * (1.0f - interpp));
					}

					float buttonScale = Mathf.Lerp(1.0f, this.wrongDirButtonMaxScale, scaleInterpp);

					this.wrongDirectionMsg.buttonSprite.transform.localScale = new Vector3(buttonScale, buttonScale, buttonScale);

					// Linear fade-in: with wrongDirFadeInDuration 0.5 s, alpha is 0.5 after 0.25 s
					// and 1 from 0.5 s on.
					if (this.wrongDirectionTimer >= this.wrongDirFadeInDuration)
					{
						alpha = 1.0f;
					}
					else
					{
						alpha = this.wrongDirectionTimer / this.wrongDirFadeInDuration;
					}
				}

				for (int i = 0; i < this.wrongDirectionWidgets.Length; ++i)
				{
					Graphic graphic = this.wrongDirectionWidgets[i];
					// Only alpha is replaced; each graphic keeps its own colour.
					graphic.color = new Color(graphic.color.r, graphic.color.g, graphic.color.b, alpha);
				}
			}
			else if (activeInHierarchy == true && isPlayerInWrongDir == false)
			{
				this.wrongDirectionMsg.gameObject.SetActive(false);
			}
		}

        /// <summary>
        /// Shows the respawn message only while the respawn button is held, and feeds it the
        /// player's forced-respawn progress each frame.
        /// </summary>
        protected void UpdateRespawnInfo()
        {
            if (player.IsPressingRespawnButton)
            {
                respawnHUDMsg.gameObject.SetActive(true);
                respawnHUDMsg.RespawnProgress = player.TimeForcingRespawnProgress;
            }
            else
            {
                respawnHUDMsg.gameObject.SetActive(false);
            }
        }

		/// <summary>
		/// Removing each handler before adding it keeps a single subscription when this runs more
		/// than once for the same player, e.g. from both the Player setter and OnEnable.
		/// </summary>
		protected void RegisterPlayerAndRaceEvents()
		{
			// Check for missing player
			if (player == null)
			{
				return;
			}

			// Register to event of the player
			// Laps
			player.FinishLap -= OnFinishLap;
			player.FinishLap += OnFinishLap;

			// Missiles
			player.PlayerTargetedByMissile -= StartIncomingMissileHUD;
			player.PlayerTargetedByMissile += StartIncomingMissileHUD;

			player.PlayerTargetedByMissileNoMore -= HideIncomingMissileHUD;
			player.PlayerTargetedByMissileNoMore += HideIncomingMissileHUD;

			// Destruction
			Vehicle.RaceCarDestruction playerDest = player.GetComponent<Vehicle.RaceCarDestruction>();
			playerDest.WreckAnotherCar -= OnWreckAnotherCar;
			playerDest.WreckAnotherCar += OnWreckAnotherCar;
		}

		/// <summary>
		/// Mirrors RegisterPlayerAndRaceEvents handler for handler; removing a handler that was
		/// never added has no effect.
		/// </summary>
		protected void UnregisterPlayerAndRaceEvents()
		{
			// Check for missing player
			if (player == null)
			{
				return;
			}

			// Unregister events of the player
			// Laps
			player.FinishLap -= OnFinishLap;

			// Missiles
			player.PlayerTargetedByMissile -= StartIncomingMissileHUD;
			player.PlayerTargetedByMissileNoMore -= HideIncomingMissileHUD;

			// Destruction
			Vehicle.RaceCarDestruction playerDest = player.GetComponent<Vehicle.RaceCarDestruction>();
			playerDest.WreckAnotherCar -= OnWreckAnotherCar;
		}

		/// <summary>
		/// Steps the info label through the LabelInfo phases; e.g. with fade-in 0.5, hold 2 and
		/// fade-out 0.5: at 0.25 s alpha is 0.5, at 1 s it is 1, at 2.75 s the remaining 0.25 s
		/// gives 0.5, and once the timer reaches 3 s the label is hidden and the timer reset to -1.
		/// </summary>
		protected void UpdateLapTimeLabel(float dt)
		{
			if (this.lapTimeLabelTimer >= 0)
			{
				this.lapTimeLabelTimer += dt;

				this.lapTimeLabel.gameObject.SetActive(true);
				// A fadeInTime of 0 never enters this branch, so the division never sees zero.
				if (this.lapTimeLabelTimer < this.labelInfo.fadeInTime)
				{
					float alpha = Mathf.Clamp01(this.lapTimeLabelTimer / this.labelInfo.fadeInTime);
					this.lapTimeLabel.alpha = alpha;
				}
				else if (this.lapTimeLabelTimer > (this.labelInfo.fadeInTime + this.labelInfo.duration))
				{
					float t = this.labelInfo.TotalDuration - this.lapTimeLabelTimer;
					float alpha = Mathf.Clamp01(t / this.labelInfo.fadeOutTime);
					this.lapTimeLabel.alpha = alpha;

					// Deactivate
					if (t <= 0)
					{
						this.lapTimeLabel.gameObject.SetActive(false);
						this.lapTimeLabelTimer = -1.0f;
					}
				}
				else
				{
					this.lapTimeLabel.alpha = 1.0f;
				}
			}
			else
			{
				this.lapTimeLabel.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Splits the seconds into parts for the localized LAP_TIME_IN_HUD format string; e.g.
		/// 75.256 s gives hundredths 7525 % 100 = 25, seconds 75 % 60 = 15 and minutes 1.
		/// </summary>
		public void ShowLapTime(float lapTime, float fadeInTime, float duration, float fadeOutTime)
		{
			int hundredth = Mathf.FloorToInt(lapTime * 100) % 100;
			int seconds = Mathf.FloorToInt(lapTime) % 60;
			int minutes = Mathf.FloorToInt(lapTime / 60.0f);

            string str = string.Format(Shared.Menus.LocalizationManager.Get("LAP_TIME_IN_HUD"), minutes, seconds, hundredth);
			ShowInfoLabel(str, fadeInTime, duration, fadeOutTime);
		}

		/// <summary>
		/// Restarts the timer at 0 even when a label is already showing, so a new message replaces
		/// the old one and fades in from alpha 0.
		/// </summary>
		public void ShowInfoLabel(string str, float fadeInTime, float duration, float fadeOutTime)
		{
			this.lapTimeLabel.text = str;

			this.labelInfo.text = str;
			this.labelInfo.fadeInTime = fadeInTime;
			this.labelInfo.duration = duration;
			this.labelInfo.fadeOutTime = fadeOutTime;

			this.lapTimeLabelTimer = 0.0f;

			this.lapTimeLabel.alpha = 0;
			this.lapTimeLabel.gameObject.SetActive(true);
		}

		/// <summary>
		/// Chooses the animation from the old and new types: losing a power-up fades the icon out
		/// and keeps the old sprite, while gaining or changing one swaps in a new sprite and fades
		/// in. Both cases restart powerUpTimer.
		/// </summary>
		protected void UpdatePowerUpTexture(PowerUpType type)
		{
			if (this.powerUp != PowerUpType.Invalid && type == PowerUpType.Invalid)
			{
				this.powerUpAnim = PowerUpAnimType.FadeOut;
				this.powerUpTimer = 0.0f;
			}
			else if (this.powerUp != type)
			{
				// type is never Invalid here, because that case is handled above or matches the
				// stored value; its enum value must be a valid index into the HUD's
				// powerUpTextures.
				this.powerUpTexture.sprite = this.owner.powerUpTextures[(int)type];
				this.powerUpAnim = PowerUpAnimType.FadeIn;
				this.powerUpTimer = 0.0f;
			}

			this.powerUp = type;
		}

		/// <summary>
		/// Polls the player's current power-up through the PowerUp setter, which reacts only to
		/// changes, then steps whichever fade is running. The timer also grows while no animation
		/// runs, but each new animation resets it.
		/// </summary>
		protected void UpdatePowerUpAnim(float dt)
		{
			this.PowerUp = this.player.CurrPowerUp;
			this.powerUpTimer += dt;

			switch (this.powerUpAnim)
			{
				case PowerUpAnimType.FadeIn:
					{
						UpdatePowerUpFadeIn();
					}
					break;
				case PowerUpAnimType.FadeOut:
					{
						UpdatePowerUpFadeOut();
					}
					break;
			}
		}

		/// <summary>
		/// Grows the icon uniformly by the shaped progress over powerUpFadeDuration, then ends at
		/// scale 1 and clears the animation. The icon and its background are activated on every
		/// step.
		/// </summary>
		protected void UpdatePowerUpFadeIn()
		{
			Vector3 newScale;

			if (this.powerUpTimer < this.powerUpFadeDuration)
			{
				float t = this.powerUpTimer / this.powerUpFadeDuration;
				float newT = BasicInterpolation.Interpolate(this.powerUpFadeInInterp, t);

				newScale = new Vector3(newT, newT, newT);
			}
			else
			{
				this.powerUpAnim = PowerUpAnimType.Invalid;
				this.powerUpTimer = 0;
				newScale = new Vector3(1, 1, 1);
			}
						
			this.powerUpTexture.gameObject.SetActive(true);
			this.powerUpTextureBackground.gameObject.SetActive(true);
			this.powerUpTexture.transform.localScale = newScale;
		}

		/// <summary>
		/// Squashes only the icon's height toward 0. At the end it sets scale 0 and hides the icon
		/// and its background.
		/// </summary>
		protected void UpdatePowerUpFadeOut()
		{
			if (this.powerUpTimer < this.powerUpFadeDuration)
			{
				float t = this.powerUpTimer / this.powerUpFadeDuration;
				float newT = 1 - BasicInterpolation.Interpolate(this.powerUpFadeOutInterp, t);

				Vector3 newScale = new Vector3(1, newT, 1);

				this.powerUpTexture.gameObject.SetActive(true);
				this.powerUpTexture.transform.localScale = newScale;
			}
			else
			{
				this.powerUpAnim = PowerUpAnimType.Invalid;
				this.powerUpTimer = 0;

				this.powerUpTexture.transform.localScale = new Vector3(0, 0, 0);
				this.powerUpTexture.gameObject.SetActive(false);
				this.powerUpTextureBackground.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Handler for the player's missile-targeted event: passes the event's player to the
		/// warning widget and shows it.
		/// </summary>
		public void StartIncomingMissileHUD(LogicPlayer player)
		{
			this.incomingMissileWarning.Reset(player);
			this.incomingMissileWarning.gameObject.SetActive(true);
		}

		/// <summary>
		/// Clears the widget's player and hides it; the argument is ignored, so Init can pass null.
		/// </summary>
		public void HideIncomingMissileHUD(LogicPlayer player)
		{
			this.incomingMissileWarning.Reset(null);
			this.incomingMissileWarning.gameObject.SetActive(false);
		}

		public void OnFinishLap(LogicPlayer player)
		{
			// Only a larger, positive lap from the player moves the HUD forward, so a lap count
			// that drops, or lap 0, leaves the shown lap unchanged.
			if (this.currLap < player.CurrLap && player.CurrLap > 0) // Check new lap event -> also take into account the laps go backwards
			{
				CurrLap = player.CurrLap;

                RaceType raceType = GameSetupInfo.Instance.eventSetup.eventType;
                // Lap times pop up only in the lap-based modes BattleRace, NormalRace and
                // TimeTrial, using the HUD's fade timings.
                if (raceType == RaceType.BattleRace || raceType == RaceType.NormalRace || raceType == RaceType.TimeTrial)
                {
                    float lastLapTime = player.LastLapTime;
                    ShowLapTime(lastLapTime, this.owner.lapTimeFadeInTime, this.owner.lapTimeDuration, this.owner.lapTimeFadeOutTime);
                }
			}
		}

		/// <summary>
		/// Ignores both car arguments and reads the running total from this player's stats: dummy
		/// cars in Destruction and wrecked players in any other mode. The property setter redraws
		/// the laps label only when the count changes.
		/// </summary>
		public void OnWreckAnotherCar(Vehicle.RaceCarDestruction wreckerCar, Vehicle.RaceCarDestruction wreckedCar)
		{
			if (raceMgr.RaceType != RaceType.Destruction)
			{
				NumCarsWrecked = player.Stats.numWreckedPlayers;
			}
			else
			{
				NumCarsWrecked = player.Stats.numDummyCarsWrecked;
			}
		}
	}
}
