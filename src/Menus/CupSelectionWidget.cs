/*
 * Drives the cup selection menu. It reads the left stick no more than once every
 * minTimeToChangeSelection seconds and moves a selected index through a grid of cup gizmos that is
 * numCupsPerRow wide. For the chosen cup it fills the info panel, plus either the locked panel or
 * the valid-vehicle panel, from its CupDefinition and the player's career record. Init must run
 * before ActivateWidget, because it fetches the gizmo array and the camera's highlight controller
 * that SelectCup relies on. ActivateWidget picks the input source and selects cup 0.
 * DeactivateWidget clears the highlight and unselects every gizmo. Listeners learn of a new
 * selection through CupSelectionChanged.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Rewired;
using Shared.Inputs;
using Shared;
using Shared.Networking;
using STC2;

namespace Menus
{
	//Show the selection of cups in the Cup Selection Menu
	public class CupSelectionWidget : MonoBehaviour 
	{
		public delegate void CupSelectionWidgetDelegate(CupSelectionWidget widget);
		/// <summary>
		/// Raised by SelectCup only when the new index differs from the previous one. Reselecting
		/// the current cup, such as ActivateWidget selecting 0 while 0 is already selected, does
		/// not fire it.
		/// </summary>
		public event CupSelectionWidgetDelegate CupSelectionChanged;

		public TextMeshProUGUI selectedCupNameLabel;
		public TextMeshProUGUI selectedCupMoneyRewardLabel;
		public TextMeshProUGUI selectedCupBestPositionLabel;
		public TextMeshProUGUI selectedCupBestPositionNumberLabel;
		public TextMeshProUGUI pointsEarnedLabel;
		public Image pointsSprite;

		public GameObject lockedPanel;
		public TextMeshProUGUI lockedReasonLabel1;
		public TextMeshProUGUI lockedReasonLabel2;

		public GameObject validCarsPanel;
		public Image whackyCarsIcon;
		public Image muscleCarsIcon;
		public Image granTurismoIcon;
		public Image supercarsIcon;
		public Image openWheelersIcon;

		/// <summary>
		/// Width of the gizmo grid: a cup's index is its position in the line plus numCupsPerRow
		/// times its line number.
		/// </summary>
		public int numCupsPerRow = 6;
		public float minTimeToChangeSelection = 0.25f;

		public Color availableColor = new Color(1, 1, 1, 1);
		public Color notAvailableColor = new Color(0, 0, 0, 1);

		public Color vehicleClassAvailableColor = new Color(1, 1, 1, 1);
		public Color vehicleClassNotAvailableColor = new Color(0.3f, 0, 0, 1);

		private int selectedIndex = 0;
		/// <summary>
		/// Time since the last accepted stick move. It is reset to 0 only when a move actually
		/// selects a cup, so a held stick repeats at the minTimeToChangeSelection rate.
		/// </summary>
		private float inputsTimer = 0;

		private bool isCupAvailable;

		private MenuBackground menuBg;
		private CupGizmo[] gizmos;

		private CareerDefinition careerDef;

		private HighlightObjectController highlightCtrl;

		private InputType inputType;
		private Rewired.Player rewiredPlayer;
		GamepadInputs inputs = new GamepadInputs();

		public int SelectedIndex { get { return selectedIndex; } }
		public bool IsCupAvailable { get { return isCupAvailable; } }
		/// <summary>
		/// Indexes the gizmos array, so it is only usable after Init.
		/// </summary>
		public CupGizmo SelectedCupGizmo { get { return gizmos[selectedIndex]; } }

		void Start () 
		{
		}
		
		void Update ()
		{
			float dt = Time.deltaTime;

			//Update inputs
			UpdateInputs(dt);
		}

		public void Init()
		{
			careerDef = CareerDefinition.Instance;
			menuBg = ObjectTracker.GetObject<MenuBackground>();
			gizmos = menuBg.cupGizmos;
			highlightCtrl = menuBg.menuCamera.GetComponent<HighlightObjectController>();
		}

		public void ActivateWidget()
		{
			inputType = GameSetupInfo.Instance.DefaultInputType;
			rewiredPlayer = GameSetupInfo.Instance.userInfo.RewiredPlayer;

			SelectCup(0);
		}

		public void DeactivateWidget()
		{
			if (highlightCtrl != null)
			{
				highlightCtrl.SelectedObj = null;
			}

			for (int n = 0; n < gizmos.Length; ++n)
			{
				gizmos[n].UnselectGizmo();
			}
		}

		

		/// <summary>
		/// Until the minimum time has passed, the method returns before polling input at all. After
		/// that it reads the Rewired player when one exists, otherwise the default input type, and
		/// turns stick directions into wrapped grid moves.
		/// </summary>
		private void UpdateInputs(float dt)
		{
			//We need to wait to change the actived index
			inputsTimer += dt;
			if (inputsTimer < minTimeToChangeSelection)
			{
				return;
			}

			//Update inputs
			if (rewiredPlayer != null)
			{
				inputs.Update(rewiredPlayer);
			}
			else
			{
				inputs.Update(inputType);
			}


			// Here "row" holds the position within a line and "col" the line number. With 6 per
			// row, index 8 gives row 2, col 1.
			int row = selectedIndex % numCupsPerRow;
			int col = selectedIndex / numCupsPerRow;

			if (inputs.leftStickHorizontal < -0.5f)
			{
				row--;
				// Moving left from the first position wraps to the last one in the same line: with
				// 6 per row, index 6 (row 0, col 1) becomes row 5, index 11.
				if (row < 0) { row = numCupsPerRow - 1; }

				int index = row + numCupsPerRow * col;
				SelectCup(index);

				inputsTimer = 0;
			}
			else if(inputs.leftStickHorizontal > 0.5f)
			{
				row = (row + 1) % numCupsPerRow;

				int index = row + numCupsPerRow * col;
				SelectCup(index);

				inputsTimer = 0;
			}
			
			// The vertical check is separate from the horizontal one, so a diagonal stick can call
			// SelectCup twice in one frame, the second time from the already moved position.
			if (inputs.leftStickVertical < -0.5f)
			{
				col--;
				if (col < 0) { col = Mathf.FloorToInt(gizmos.Length / numCupsPerRow) - 1; }

				int index = row + numCupsPerRow * col;
				SelectCup(index);

				inputsTimer = 0;
			}
			else if(inputs.leftStickVertical > 0.5f)
			{
				int numCols = Mathf.FloorToInt(gizmos.Length / numCupsPerRow);
				col = (col + 1) % numCols;

				int index = row + numCupsPerRow * col;
				SelectCup(index);

				inputsTimer = 0;
			}
		}

		private void SelectCup(int index)
		{
			// The previous index is kept so the change event fires only on a real change.
			int prevIndex = selectedIndex;
			selectedIndex = index;

			CupDefinition cupDef = CareerDefinition.Instance.cups[index];

			//Show cup info in the cup info panel

			CareerUserInfo careerInfo = GameSetupInfo.Instance.UserInfo.careerInfo;

			string lockedCupInfo, validVehiclesInfo;
			// Availability chooses the panels below. The two out strings carry the lock reason and
			// the vehicle requirement text shown when the cup is locked.
			isCupAvailable = cupDef.IsAvailableToPlayer(careerInfo, out lockedCupInfo, out validVehiclesInfo);
			if (isCupAvailable)
			{
				lockedPanel.SetActive(false);

				validCarsPanel.SetActive(true);
				FillValidVehiclesPanel(cupDef);
			}
			else
			{
				lockedPanel.SetActive(true);
				validCarsPanel.SetActive(false);

				FillLockedPanel(lockedCupInfo, validVehiclesInfo);
			}

			FillCupInfoPanel(cupDef, careerInfo);

			// Only gizmos whose state must change are touched. Others are unselected unless
			// already idle on the shelf, and the chosen one is selected unless already
			// idle-selected, which avoids restarting their transitions.
			for (int n = 0; n < gizmos.Length; ++n)
			{
				CupGizmo gizmo = gizmos[n];
				bool isThisSelected = n == index;

				if (!isThisSelected && gizmo.CurrState != CupGizmo.State.IdleOnShelf)
				{
					gizmo.UnselectGizmo();
				}
				else if (isThisSelected && gizmo.CurrState != CupGizmo.State.IdleSelected)
				{
					gizmo.SelectGizmo();
				}
			}

			if (highlightCtrl != null)
			{
				highlightCtrl.SelectedObj = gizmos[index].gameObject;
				highlightCtrl.highlightCol = isCupAvailable ? availableColor : notAvailableColor;

				// An available cup gets availableColor with alpha 0, so no visible fill. A locked
				// cup gets an opaque notAvailableColor fill.
				Color filCol = isCupAvailable ? availableColor : notAvailableColor;
				filCol.a = isCupAvailable ? 0 : 1;
				highlightCtrl.fillCol = filCol;
			}

			if (prevIndex != selectedIndex && CupSelectionChanged != null)
			{
				CupSelectionChanged(this);
			}
		}

		/// <summary>
		/// When lockedInfo is null or empty, the vehicle text moves up to the first label and the
		/// second label receives the empty lockedInfo.
		/// </summary>
		private void FillLockedPanel(string lockedInfo, string valideVehicleInfo)
		{
			if (!string.IsNullOrEmpty(lockedInfo))
			{
				lockedReasonLabel1.text = lockedInfo;
				lockedReasonLabel2.text = valideVehicleInfo;
			}
			else
			{
				lockedReasonLabel1.text = valideVehicleInfo;
				lockedReasonLabel2.text = lockedInfo;
			}
		}

		/// <summary>
		/// Each of the five class icons is tinted by whether VehicleManager allows that class in
		/// the cup's validCars. The open-wheelers icon follows VehicleClass.SingleSeaters.
		/// </summary>
		private void FillValidVehiclesPanel(CupDefinition cupDef)
		{
			VehicleClass validCars = cupDef.validCars;
			bool isWhacky = VehicleManager.IsClassAllowed(VehicleClass.WhackyCars, validCars);
			bool isMuscle = VehicleManager.IsClassAllowed(VehicleClass.MuscleCars, validCars);
			bool isGranTurismo = VehicleManager.IsClassAllowed(VehicleClass.GranTurismo, validCars);
			bool isSupercar = VehicleManager.IsClassAllowed(VehicleClass.Supercars, validCars);
			bool isOpenWheeler = VehicleManager.IsClassAllowed(VehicleClass.SingleSeaters, validCars);

			Color col = isWhacky ? vehicleClassAvailableColor : vehicleClassNotAvailableColor;
			whackyCarsIcon.color = col;

			col = isMuscle ? vehicleClassAvailableColor : vehicleClassNotAvailableColor;
			muscleCarsIcon.color = col;

			col = isGranTurismo ? vehicleClassAvailableColor : vehicleClassNotAvailableColor;
			granTurismoIcon.color = col;

			col = isSupercar ? vehicleClassAvailableColor : vehicleClassNotAvailableColor;
			supercarsIcon.color = col;

			col = isOpenWheeler ? vehicleClassAvailableColor : vehicleClassNotAvailableColor;
			openWheelersIcon.color = col;
		}

		private void FillCupInfoPanel(CupDefinition cupDef, CareerUserInfo careerInfo)
		{
			// The name comes from the gizmo's Cup rather than from cupDef.
			selectedCupNameLabel.text = gizmos[selectedIndex].Cup.Name;
			selectedCupMoneyRewardLabel.text = cupDef.moneyAwarded.ToString();

			// A negative best finish is treated as no result and hides the best-position and
			// points widgets. Positions are zero-based: bestResult 0 shows "1" and reads
			// PointsRewardPerCupPos[0].
			int bestResult = careerInfo.GetBestFinishPosition(selectedIndex);
			if (bestResult >= 0)
			{
				selectedCupBestPositionLabel.gameObject.SetActive(true);
				selectedCupBestPositionNumberLabel.gameObject.SetActive(true);
				pointsEarnedLabel.gameObject.SetActive(true);
				pointsSprite.gameObject.SetActive(true);

				int pointsAwarded = GameConstants.PointsRewardPerCupPos[bestResult];

				selectedCupBestPositionNumberLabel.text = (bestResult + 1).ToString();
				pointsEarnedLabel.text = pointsAwarded.ToString();
			}
			else
			{
				selectedCupBestPositionLabel.gameObject.SetActive(false);
				selectedCupBestPositionNumberLabel.gameObject.SetActive(false);
				pointsEarnedLabel.gameObject.SetActive(false);
				pointsSprite.gameObject.SetActive(false);
			}
		}
	}
}
