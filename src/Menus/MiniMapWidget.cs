/*
 * Places an icon for each race car on a minimap image. Init reads the track's minimap sprite from
 * the RaceManager and takes the map center, rotation and world size from the sprite's
 * dot-separated name, or from the override fields. It then builds one icon per player slot, and
 * disables the widget when there is no minimap. Each Update projects every car's position onto the
 * minimap's right and up axes, scales the result by bgMapSize/size into local UI coordinates, and
 * hides the icons of eliminated players.
 */
using UnityEngine;
using UnityEngine.UI;
using Shared;
using Shared.Inputs;
using Vehicle;
using Shared.Networking;
using Constants;

namespace Menus
{
	//Handle the display and state of the Mini-Map of the race.
	public class MiniMapWidget : MonoBehaviour
	{
		//The UI of the Sprite of the background of the minimap
        public Image miniMapBg;
		//The UI sprite of the P1 car
		public Image p1Sprite;

		public Sprite p1Icon;
		public Sprite p2Icon;
		public Sprite aiIcon;

		//The backend info of the texture
		public bool overrideMiniMapInfo = false;
		public Vector2 overridedCamCenter = new Vector2(0, 0);
		public float overridedRotation = 0;
		public float overridedSize = 0;


		//True when initialized
		private bool initialized = false;

		//The owner UI
        private HUD hud;
		//The racemanager
		private RaceManager raceMgr;

		//The center of the minimap area
		private Vector3 center = new Vector3(0, 0, 0);
		//The size of the minimap. It is the width and height of the square containing the minimap
		private float size = 0;
		//The size of the minimap background
		private float bgMapSize = 100;

		//The unit direction of the camera of the minimap.
		private Vector3 up = new Vector3(0, 0, 1);
		//The unit direction of the right of the camera of the minimap.
		private Vector3 right = new Vector3(1, 0, 0);

		/// <summary>
		/// Update pairs icon m with raceMgr.Cars[m].
		/// </summary>
		private Image[] playerIcons;
		
		public bool Initialized { get { return initialized; } }

		void Update ()
		{
			for (int m = 0; m < raceMgr.Cars.Length; ++m)
			{
				// Cars beyond the number of icons are not drawn.
				if (playerIcons.Length <= m) { break; }

                Vehicle.RaceCar car = raceMgr.Cars[m];

                Vector3 pos = car.transform.position;
                Vector3 minimapPos = GetPlayerMinimapPos(pos);
                playerIcons[m].transform.localPosition = minimapPos;

                bool isPlayerEliminated = car.Player.Eliminated;
                playerIcons[m].gameObject.SetActive(!isPlayerEliminated);
			}
		}

		/// <summary>
		/// Initialize the minimap
		/// </summary>
		public void Init(HUD owner, RaceManager raceMgr)
		{
			// Null arguments return before anything is set, leaving the widget uninitialized.
			if (owner == null || raceMgr == null) { return; }

			hud = owner;
			this.raceMgr = raceMgr;

			Sprite minimapTexture = raceMgr.minimap;
			if (minimapTexture == null)
			{
				gameObject.SetActive(false);
				return;
			}
			gameObject.SetActive(true);

			if (!overrideMiniMapInfo)
			{
				Vector2 center;
                float rot;
				// In this branch the parsed size is written straight into the size field.
				ExtractInfoFromTexName(minimapTexture.name, out center, out size, out rot);

				this.center = new Vector3(center.x, 0, center.y);
				GetUpAndRightFromRotDegs(rot, out this.up, out this.right);
			}
			else
			{
				size = overridedSize;
				this.center = new Vector3(overridedCamCenter.x, 0, overridedCamCenter.y);
				GetUpAndRightFromRotDegs(overridedRotation, out this.up, out this.right);
			}

			// Half of the image's larger side. A world offset equal to size lands on the image
			// edge. For example, with a 200x200 rect and size 500, a car 250 units right of center
			// is placed 50 local units right.
			bgMapSize = 0.5f * Mathf.Max(miniMapBg.rectTransform.rect.width, miniMapBg.rectTransform.rect.height);

			miniMapBg.sprite = minimapTexture;

			GameSetupInfo gameInfo = GameSetupInfo.Instance;
			if (gameInfo.players.Length == 0) { return; }

			// In local games p1Sprite is slot 0 and the other slots get clones. In online games
			// every slot with local input reuses p1Sprite itself, and only remote or AI slots are
			// cloned.
			playerIcons = new Image[gameInfo.players.Length];
			if (gameInfo.gameType != GameType.Online)
			{
				playerIcons[0] = p1Sprite;
				for (int n = 1; n < playerIcons.Length; ++n)
				{
					GameObject go = GameObject.Instantiate(p1Sprite.gameObject);
					// The clone is parented to this widget and its transform reset, so Update's
					// localPosition values are in the same space as p1Sprite's.
					go.transform.parent = this.transform;
					go.transform.localPosition = new Vector3(0, 0, 0);
					go.transform.rotation = Quaternion.identity;
					go.transform.localScale = new Vector3(1, 1, 1);
					playerIcons[n] = go.GetComponent<Image>();

					if (gameInfo.players[n].inputType == InputType.AI)
					{
						playerIcons[n].sprite = aiIcon;
					}
					else
					{
						playerIcons[n].sprite = p2Icon;
					}
				}
			}
			else	//Online game
			{
				for (int n = 0; n < playerIcons.Length; ++n)
				{
					if (GamepadInputs.IsLocalPlayer(gameInfo.players[n].inputType))
					{
						playerIcons[n] = p1Sprite;
					}
					else
					{
						GameObject go = GameObject.Instantiate(p1Sprite.gameObject);
						go.transform.parent = this.transform;
						go.transform.localPosition = new Vector3(0, 0, 0);
						go.transform.rotation = Quaternion.identity;
						go.transform.localScale = new Vector3(1, 1, 1);
						playerIcons[n] = go.GetComponent<Image>();

						if (gameInfo.players[n].inputType == InputType.AI)
						{
							playerIcons[n].sprite = aiIcon;
						}
						else
						{
							playerIcons[n].sprite = p2Icon;
						}
					}
				}

			}

			initialized = true;
		}

		/// <summary>
		/// The name is split on '.', and parts 2 to 5 are read as integers for center X, center Y,
		/// rotation and size. For example, "track.mm.120.-40.90.300" gives center (120,-40),
		/// rotation 90 and size 300. Fewer than six parts keeps the defaults (0,0), size 1 and
		/// rotation 0. A part that fails to parse logs a warning and yields 0. If center X fails,
		/// center Y is not parsed and stays 0.
		/// </summary>
		private void ExtractInfoFromTexName(string name, out Vector2 center, out float size, out float rotation)
		{
			center = new Vector2(0, 0);
			size = 1;
			rotation = 0;

			string[] split = name.Split(new char[] { '.' });

			if (split.Length < 6)
			{
				Logger.LogWarningFormat(LogChannels.GameLogic, "We can't get the parameters of the minimap from the textrue. Name = {0} with only {1} splits", name, split.Length);
				return;
			}

			int centerX = 0;
			int centerY = 0;
			if (!int.TryParse(split[2], out centerX) || !int.TryParse(split[3], out centerY))
			{
				Logger.LogWarningFormat(LogChannels.GameLogic, "Error parsing the position of the center of the minimap.  [{0}] and [{1}] should be a number", split[2], split[3]);
			}
			center = new Vector2(centerX, centerY);

			int rot = 0;
			if (!int.TryParse(split[4], out rot))
			{
				Logger.LogWarningFormat(LogChannels.GameLogic, "Error parsing the position of the center of the minimap. [{0}] should be a number", split[4]);
			}
			rotation = rot;

			int si = 0;
			if (!int.TryParse(split[5], out si))
			{
				Logger.LogWarningFormat(LogChannels.GameLogic, "Error parsing the position of the center of the minimap. [{0}] should be a number", split[5]);

			}
			size = si;
		}
        
        private Vector3 GetPlayerMinimapPos(Vector3 pos)
        {
            Vector3 diff = pos - center;
            // The dot products give the offset along the minimap's horizontal and vertical axes.
            // Height is ignored, since both axes have zero y.
            float hDiff = Vector3.Dot(diff, right);
            float vDiff = Vector3.Dot(diff, up);


			hDiff *= bgMapSize/size;
			vDiff *= bgMapSize/size;

            return new Vector3(hDiff, vDiff, 0);
        }

        public static void GetUpAndRightFromRotDegs(float rotation, out Vector3 up, out Vector3 right)
        {
            // The rotation is rounded to whole degrees. Rotation 0 gives up (0,0,1) and right
            // (1,0,0), matching the field defaults. Rotation 90 gives up (1,0,0) and right
            // (0,0,-1).
            float rad = Mathf.Deg2Rad * Mathf.Round(rotation);

            up = new Vector3(Mathf.Sin(rad), 0, Mathf.Cos(rad));
            right = new Vector3(up.z, 0, -up.x);
        }
		
		

	}
}
