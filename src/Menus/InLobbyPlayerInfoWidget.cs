/*
 * Shows one lobby slot: the number, name, car and ready flag of a NetworkPlayer, or dashes and
 * black text for an empty slot. Setting Player refreshes the widgets immediately, and Start
 * refreshes them again. Any label left unassigned is simply skipped.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Shared.Networking;

namespace Menus
{
	//Show the info of a player in the online lobby
	public class InLobbyPlayerInfoWidget : MonoBehaviour 
	{
		public TextMeshProUGUI numberLabel;
		public TextMeshProUGUI nameLabel;
		public TextMeshProUGUI carLabel;
		public Image readySprite;

		private NetworkPlayer player;
		public NetworkPlayer Player
		{
			get { return player; }
			set 
			{ 
				player = value; 
				UpdateWidgets(); 
			}
		}

		void Start()
		{
			UpdateWidgets();
		}

		public void UpdateWidgets()
		{
			if (player != null)
			{
				// Human players are drawn in white; every other player type, like an empty slot,
				// in black.
				Color col = (player.Type == NetworkPlayerType.Human) ? Color.white : Color.black;

				if (numberLabel != null)
				{
					numberLabel.color = col;
				}

				if (nameLabel != null)
				{
					nameLabel.text = player.Name;
					nameLabel.color = col;
				}

				if (carLabel != null)
				{

					VehicleInfo vehInfo = null;
					string playerCarName = "";
					// The car comes from the player's "Vehicle" data entry. A missing entry, an
					// empty name or a name VehicleManager does not resolve all show "-".
					if (player.GetPlayerData("Vehicle", ref playerCarName))
					{
						if (!string.IsNullOrEmpty(playerCarName))
						{
							vehInfo = VehicleManager.Instance.GetVehicleInfo(playerCarName);
						}
					}

					if (vehInfo != null)
					{
						carLabel.text = vehInfo.LocalizedName;
					}
					else
					{
						carLabel.text = "-";
					}
					carLabel.color = col;
				}

				if (readySprite != null)
				{
					bool ready = false;
					int p_ready = 0;
					// Readiness is stored as an int under "IsReady", where any nonzero value means
					// ready. A missing entry counts as not ready.
					if (player.GetPlayerData("IsReady", ref p_ready))
					{
						ready = p_ready == 0 ? false : true;
					}

					readySprite.gameObject.SetActive(ready);
				}
			}
			else
			{
				if (numberLabel != null)
				{
					numberLabel.color = Color.black;
				}

				if (nameLabel != null)
				{
					nameLabel.text = "-";
					nameLabel.color =	Color.black;
				}

				if (carLabel != null)
				{
					carLabel.text = "-";
					carLabel.color = Color.black;
				}

				if (readySprite != null)
				{
					readySprite.gameObject.SetActive(false);
				}
			}
		}

	}
}
