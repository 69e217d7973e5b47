using System.Collections;
using Shared;
using Shared.Audio;
using Shared.Maths;
using UnityEngine;

[System.Serializable]
public class ToyScissorsState : BaseInteractiveElemState
{
	public int state;
	public float timer;
}

public class ToyScissors : BaseInteractiveElem
{
	public enum State
	{
		Open = 0,
		PreparingToClose,
		Closing,
		Closed,
		Opening,

		Count
	}

	public float iniTime = 0.0f;
	public State iniState = State.Open;

	public float timeOpen = 1.0f;
	public float timeOpening = 2.0f;
	public float timeClosing = 2.0f;
	public float timeClosed = 1.0f;
	public float timePreparingToClose = 0.5f;

	public Transform upScissor = null;
	public Transform downScissor = null;

	public Vector3 openEulerAnglesUp = new Vector3(0.0f, -90.0f, 56.3f);
	public Vector3 openEulerAnglesDown = new Vector3(0.0f, -90.0f, 116.9f);

	public Vector3 preparedToCloseAnglesUp = new Vector3(0.0f, -90.0f, 50.0f);
	public Vector3 preparedToCloseAnglesDown = new Vector3(0.0f, -90.0f, 120.0f);

	public Vector3 closeEulerAnglesUp = new Vector3(0.0f, -90.0f, 90.0f);
	public Vector3 closeEulerAnglesDown = new Vector3(0.0f, -90.0f, 90.0f);

	public Vector3 maxTremblingAngles = new Vector3(0.0f, 0.0f, 5.0f);
	public float tremblingNoiseTimeScale = 25.0f;

	public Vector3 openOffset = new Vector3(0.0f, 0.0f, 0.0f);
	public Vector3 closedOffset = new Vector3(0.0f, 0.0f, 0.5f);
	public Vector3 preparingToCloseOffset = new Vector3(0.0f, 0.0f, -1.0f);

	public InterpolationType openingInterpType;
	public InterpolationType closingInterpType;
	public InterpolationType preparingToCloseInterpType;

	public ParticleSystem finishedClosingFX = null;
	public Shockwave shockwave;

	public string closingSFX = "ScissorsClosing";
	public float closingSFXDelay = 0.0f;

	private State state = State.Open;
	private float timer = 0.0f;

	private Vector3 defaultUpPos;
	private Vector3 defaultDownPos;

	private float tremblingNoiseOffset = 0.0f;

	private bool isDeactivated = false;

	public override InteractiveElemType Type
	{
		get
		{
			return InteractiveElemType.Scissors;
		}
	}

	protected override void Start()
	{
		base.Start();

		// copy initial state and timer to current state and timer
		state = iniState;
		timer = iniTime;

		defaultUpPos = upScissor.localPosition;
		defaultDownPos = downScissor.localPosition;

		tremblingNoiseOffset = Random.Range(-100.0f, 100.0f);

		shockwave.Init();
	}

	void Update()
    {
		float dt = Time.deltaTime;
		timer += dt;

		switch (state)
		{
			case State.Open:
				UpdateOpen();
				break;
			case State.Closed:
				UpdateClose();
				break;
			case State.PreparingToClose:
				UpdatePreparingToClose();
				break;
			case State.Opening:
				UpdateOpening();
				break;
			case State.Closing:
				UpdateClosing();
				break;
		}
	}

	public override void DeactivateElement()
	{
		isDeactivated = true;
		state = State.Open;
		var hazardColliders = GetComponentsInChildren<HazardCollider>(true);
		foreach (var hazardCol in hazardColliders)
		{
			hazardCol.enabled = false;
		}
	}

	public override void ResetToInitialState()
	{
		// if the scissor element was deactivated then we cannot reset the
		//	state to the initial one!
		if (!isDeactivated)
		{
			// set the initial state from the ini params
			state = iniState;
			timer = iniTime;
		}
		else
		{
			// if deactivated the call disable element to ensure everything
			//	is setted as it should
			DeactivateElement();
		}
	}

	public override BaseInteractiveElemState GetState()
	{
		ToyScissorsState state = new ToyScissorsState()
		{
			type = Type,
			id = ID,
			active = !isDeactivated,

			state = (int)this.state,
			timer = timer
		};
		return state;
	}

	public override void ApplyState(BaseInteractiveElemState elemState)
	{
		ToyScissorsState scissorsState = elemState as ToyScissorsState;
		state = (State)scissorsState.state;
		timer = scissorsState.timer;
	}

	private void UpdateOpen()
	{
		// see if it's time to start closing
		if (timer >= timeOpen && !isDeactivated)
		{
			state = State.PreparingToClose;
			timer = 0.0f;
		}
		else
		{
			// make sure the scissors are open
			upScissor.localEulerAngles = openEulerAnglesUp;
			downScissor.localEulerAngles = openEulerAnglesDown;
		}
	}

	private void UpdatePreparingToClose()
	{
		// see if it's time to really start to close
		if (timer >= timePreparingToClose)
		{
			state = State.Closing;
			timer = 0.0f;
			StartCoroutine(PlayScissorsClosingSFX());
		}
		else
		{
			// find the progress with time	
			float t = timer / timePreparingToClose;

			// interpolate to get the amount we want
			float grow = BasicInterpolation.Interpolate(preparingToCloseInterpType, t);

			// find noise angles to shake
			float noise = Mathf.PerlinNoise(tremblingNoiseOffset + Time.time * tremblingNoiseTimeScale, 0.0f);
			Vector3 tremblingAngle = grow * Vector3.Lerp(-maxTremblingAngles, maxTremblingAngles, noise);

			// find new 
			Vector3 newUpAngles = Vector3.Lerp(openEulerAnglesUp, preparedToCloseAnglesUp, grow);
			newUpAngles += tremblingAngle;

			Vector3 newDownAngles = Vector3.Lerp(openEulerAnglesDown, preparedToCloseAnglesDown, grow);
			newDownAngles -= tremblingAngle;

			upScissor.localEulerAngles = newUpAngles;
			downScissor.localEulerAngles = newDownAngles;

			Vector3 newOffset = Vector3.Lerp(openOffset, preparingToCloseOffset, grow);
			upScissor.localPosition = defaultUpPos + newOffset;
			downScissor.localPosition = defaultDownPos + newOffset;
		}
	}

	private void UpdateClose()
	{
		// see if time for opening
		if (timer >= timeClosed && !isDeactivated)
		{
			state = State.Opening;
			timer = 0.0f;
		}
		else
		{
			// make sure the scissors are closed
			upScissor.localEulerAngles = closeEulerAnglesUp;
			downScissor.localEulerAngles = closeEulerAnglesDown;
		}
	}

	private void UpdateOpening()
	{
		// check whether it finished opening or not
		if (timer >= timeOpening)
		{
			// make sure the scissors are open
			upScissor.localEulerAngles = openEulerAnglesUp;
			downScissor.localEulerAngles = openEulerAnglesDown;

			// change state and restart timer
			state = State.Open;
			timer = 0.0f;
		}
		else
		{
			// find the progress with time	
			float t = timer / timeOpening;

			// interpolate to get the amount we want
			float grow = BasicInterpolation.Interpolate(openingInterpType, t);

			// interpolate between closed and open to find new position
			Vector3 openUpVector = Vector3.Lerp(closeEulerAnglesUp, openEulerAnglesUp, grow);
			Vector3 openDownVector = Vector3.Lerp(closeEulerAnglesDown, openEulerAnglesDown, grow);

			// set new position
			upScissor.localEulerAngles = openUpVector;
			downScissor.localEulerAngles = openDownVector;

			Vector3 newOffset = Vector3.Lerp(closedOffset, openOffset, grow);
			upScissor.localPosition = defaultUpPos + newOffset;
			downScissor.localPosition = defaultDownPos + newOffset;
		}
	}

	private void UpdateClosing()
	{
		// check whether it finished opening or not
		if (timer >= timeClosing)
		{
			// make sure the scissors are closed
			upScissor.localEulerAngles = closeEulerAnglesUp;
			downScissor.localEulerAngles = closeEulerAnglesDown;

			// change state and restart timer
			state = State.Closed;
			timer = 0.0f;

			shockwave.TriggerShockwave();
			if (finishedClosingFX != null)
			{
				finishedClosingFX.Play(true);
			}
		}
		else
		{
			// find the progress with time	
			float t = timer / timeClosing;

			// interpolate to get the amount we want
			float grow = BasicInterpolation.Interpolate(closingInterpType, t);

			// interpolate between closed and open to find new position
			Vector3 closeUpVector = Vector3.Lerp(preparedToCloseAnglesUp, closeEulerAnglesUp, grow);
			Vector3 closeDownVector = Vector3.Lerp(preparedToCloseAnglesDown, closeEulerAnglesDown, grow);

			// set new position
			upScissor.localEulerAngles = closeUpVector;
			downScissor.localEulerAngles = closeDownVector;

			Vector3 newOffset = Vector3.Lerp(preparingToCloseOffset, closedOffset, grow);
			upScissor.localPosition = defaultUpPos + newOffset;
			downScissor.localPosition = defaultDownPos + newOffset;
		}
	}

	private IEnumerator PlayScissorsClosingSFX()
	{
		yield return new WaitForSeconds(closingSFXDelay);

		SFXManager sfxManager = ObjectTracker.GetObject<SFXManager>();
		if (sfxManager != null)
		{
			sfxManager.TriggerSFXEvent(closingSFX, finishedClosingFX != null ? finishedClosingFX.transform : transform);
		}
		yield break;
	}
}
