/*
 * Playlist menu button with the same fade-driven selection look as the event-type button, plus a
 * disabled mode. Init caches the shader property IDs, the background's starting scale and position
 * and the label color, then pushes the tint color. It runs from Start, or lazily from the first
 * fade step. When disabled, the material is held fully desaturated and tinted with
 * desaturateColorWhenDeactivated instead of the not-selected color.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Menus
{
	public class UIPlaylistButton : Shared.BaseFadableBehaviour
	{
		public float defaultBgScale = 1.0f;
		public float selectedBgScale = 1.15f;
		public float zOffsetSelected = 50.0f;
		public TextMeshProUGUI label;
		public Color selectedLabelColor = Color.black;
		public Image background;
		public Color desaturateColorWhenNotSelected = new Color(0.5f, 0.5f, 0.5f);
		public Color desaturateColorWhenDeactivated = new Color(0.8f, 0.1f, 0.1f);
		public int playlistIndex;

		private Color notSelectedLabelColor = Color.white;
		private Vector3 defaultScale = new Vector3(0, 0, 0);
		private Vector3 defaultPos = new Vector3(0, 0, 0);
		private bool playlistDisabled = false;

		private int desaturationId;
		private int desaturatedColorId;
		/// <summary>
		/// Guards Init so it runs once, whether Start or UpdateFading calls it first.
		/// </summary>
		private bool initialized = false;

		public bool Selected
		{
			get { return fadeState == FadeState.ShowingCompleted || fadeState == FadeState.Showing; }
			set
			{
				if (value == true)
				{
					if (fadeState == FadeState.Hidden || fadeState == FadeState.Hiding)
						StartFadingIn();
				}
				else
				{
					if (fadeState == FadeState.ShowingCompleted || fadeState == FadeState.Showing)
						StartFadingOut();
				}
			}
		}

		public bool PlaylistDisabled
		{
			get { return playlistDisabled; }
			set
			{
				// Clearing the flag only changes the tint; _Desaturation keeps its value until
				// UpdateFading next writes it.
				playlistDisabled = value;
				Material mat = background.material;
				mat.SetColor(desaturatedColorId, DesaturationColor);
				if (value == true)
				{
					mat.SetFloat(desaturationId, 1f);
				}
			}
		}

		public Color DesaturationColor
		{
			get
			{
				return playlistDisabled ? desaturateColorWhenDeactivated : desaturateColorWhenNotSelected;
			}
		}

		public override void Start()
		{
			Init();
		}

		public override void Update()
		{
			base.Update();
		}

		/// <summary>
		/// Can run before Start, so it calls Init first to fill in the cached IDs and defaults.
		/// </summary>
		protected override void UpdateFading(float fadeT)
		{
			// Init if necesary
			if (!initialized)
				Init();

			float desaturation = 1.0f - fadeT;

			Material mat = background.material;
			if (mat != null)
			{
				// A disabled playlist stays fully desaturated whatever its selection fade.
				desaturation = playlistDisabled ? 1.0f : desaturation;
				mat.SetFloat(desaturationId, desaturation);

				int renderQueue = 2990;
				if (this.Selected)
					renderQueue += 10;
				mat.renderQueue = renderQueue;
			}

			if (defaultScale.sqrMagnitude > Mathf.Epsilon)
			{
				float bgScale = Mathf.Lerp(this.defaultBgScale, this.selectedBgScale, fadeT);
				this.background.transform.localScale = bgScale * defaultScale;

				Vector3 newPos = defaultPos + new Vector3(0, 0, fadeT * this.zOffsetSelected);
				this.background.transform.localPosition = newPos;
			}

			Color newLabelColor = Color.Lerp(this.notSelectedLabelColor, this.selectedLabelColor, fadeT);
			this.label.color = newLabelColor;
		}

		private void Init()
		{
			if (initialized)
				return;

			// The property IDs are looked up once and reused for every material write.
			desaturationId = Shader.PropertyToID("_Desaturation");
			desaturatedColorId = Shader.PropertyToID("_DesaturatedColor");

			defaultScale = background.transform.localScale;
			defaultPos = background.transform.localPosition;
			notSelectedLabelColor = label.color;

			Material mat = background.material;
			mat.SetColor(desaturatedColorId, DesaturationColor);
			// Applies the disabled look if the flag is already set.
			if (playlistDisabled)
			{
				mat.SetFloat(desaturationId, 1f);
			}

			initialized = true;
		}
	}
}
