/*
 * Event-type menu button whose selected state is the fade state of its fadable base: selecting it
 * fades in and deselecting it fades out. Each fade step uses fadeT to drive the material
 * desaturation and render queue, the background scale and depth offset, and the label color.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Shared;

namespace Menus
{
	public class UIEventTypeButton : BaseFadableBehaviour
	{
		public float defaultBgScale = 1.0f;
		public float selectedBgScale = 1.15f;
		public float zOffsetSelected = 50.0f;
		public TextMeshProUGUI label;
		public Color selectedLabelColor = Color.black;
		public Image background;
		public RaceType eventType;

		private Color notSelectedLabelColor = Color.white;
		private Vector3 defaultScale = new Vector3(0, 0, 0);
		private Vector3 defaultPos = new Vector3(0, 0, 0);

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

		public override void Start()
		{
			defaultScale = background.transform.localScale;
			defaultPos = background.transform.localPosition;
			notSelectedLabelColor = label.color;
		}

		public override void Update()
		{
			base.Update();
		}

		/// <summary>
		/// At fadeT 0.5 with the default values, the background is 1.075 times its captured scale,
		/// pushed 25 units along z, and half desaturated.
		/// </summary>
		protected override void UpdateFading(float fadeT)
		{
			float desaturation = 1.0f - fadeT;

			Material mat = background.material;
			if (mat != null)
			{
				mat.SetFloat("_Desaturation", desaturation);

				int renderQueue = 2990;
				// Selected buttons use queue 3000 instead of 2990, so they draw after the others.
				if (this.Selected)
					renderQueue += 10;
				mat.renderQueue = renderQueue;
			}

			// defaultScale stays zero until Start captures it; skipping the step until then keeps
			// the background from collapsing to zero scale.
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

		public void ForceNotSelected()
		{
			this.ForceHidden();
		}
	}
}
