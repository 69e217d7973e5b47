/*
 * A trigger-volume pickup that cycles through Idle, Acquiring and Hidden, then back to Idle. While
 * Idle, a non-dummy LogicPlayer collider outside the PowerUps layer makes the player acquire from
 * this pickup and plays a sound. It then hides the breakable part, plays a breaking effect along
 * the car's motion, and shrinks the movable part toward the player. After that the pickup hides
 * for a set time before reappearing. ChoosePowerUp draws a weighted random type from this pickup's
 * own table or VehicleManager's per-mode tables, skipping the player's last power-up when
 * possible.
 */
using Shared.Maths;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class PowerUpPickUp : MonoBehaviour
{
    public enum State
    {
        Idle,
        Acquiring,
        Hidden,
        Count
    }

    public InterpolationType acquireMoveInterp;
    /// <summary>
    /// Only honoured in the race types listed in UseCustomPowerUpChances; other modes ignore it.
    /// </summary>
    public bool useCustomPowerUpChances = false;

    public Transform movableRoot;
    public Transform breakableRoot;
    public ParticleSystem breakingFX;

    private Collider col = null;

    public float timeHiddenAfterPickUp = 1.75f;
	public float acquireDuration = 0.25f;
    public InterpolationType acquireScaleInterp = InterpolationType.QuadEaseIn;

    private Vector3 defaultMovablePos = new Vector3(0.0f, 0.0f, 0.0f);
    private Vector3 defaultMovableScale = new Vector3(1.0f, 1.0f, 1.0f);

    private State state = State.Idle;
    private float timer = 0.0f;
    private LogicPlayer acquiringPlayer = null;

    /// <summary>
    /// Weights are relative to their sum, not percentages; for example, weights 2, 1 and 1 give
    /// 50%, 25% and 25%.
    /// </summary>
    public List<PairPowerUpChances> powerUpChances = new List<PairPowerUpChances>();

    /// <summary>
    /// Scratch copy reused by each pick, because picking removes entries and must not alter the
    /// source tables.
    /// </summary>
    private List<PairPowerUpChances> currPowerUpChances = new List<PairPowerUpChances>();

    private float totalPowerUpChances = 0.0f;

    /// <summary>
    /// Overwritten in Start with the index of the layer named PowerUps.
    /// </summary>
    private int powerUpsLayer = 19;

    public State CurrState { get { return state;  } }

	// Use this for initialization
	void Start ()
    {
        col = GetComponent<Collider>();

        // Stores the authored local pose so ShowPickUp can restore it after the shrink-and-move
        // animation.
        defaultMovablePos = movableRoot.localPosition;
        defaultMovableScale = movableRoot.localScale;

        powerUpsLayer = LayerMask.NameToLayer("PowerUps");

        totalPowerUpChances = 0.0f;
        // Summed once; ChoosePowerUp only uses this total to check that the custom table has
        // positive weight.
        for (int i = 0; i < powerUpChances.Count; i++)
		{
            totalPowerUpChances += powerUpChances[i].chances;
		}
    }

    // Update is called once per frame
    void Update ()
    {
        float dt = Time.deltaTime;

        switch (state)
        {
            case State.Acquiring:
                {
                    UpdateAcquiring(dt);
                    break;
                }

            case State.Hidden:
                {
                    UpdateHidden(dt);
                    break;
                }

            default:
                break;
        }
	}

    private void OnTriggerEnter(Collider other)
    {
        // Entries are ignored while animating or hidden; the collider is also disabled in those
        // states.
        if (state != State.Idle)
        {
            return;
        }

        LogicPlayer p = other.GetComponentInParent<LogicPlayer>();

        // Colliders on the PowerUps layer and dummy players cannot pick this up.
        if (p != null && other.gameObject.layer != powerUpsLayer && !(p is DummyLogicPlayer))
        {
            p.AcquirePowerUp(this);

            var sfxMgr = Shared.ObjectTracker.GetObject<Shared.Audio.SFXManager>();
            sfxMgr.TriggerSFXEvent("PowerUpAquired", p.transform, p.gameObject);

            StartPickingUp(p);
        }
    }

    private void UpdateAcquiring(float dt)
    {
        timer += dt;

        if (timer < acquireDuration)
        {
            // normTime stays below 1 in this branch; the step that reaches acquireDuration hides
            // the pickup instead of drawing a final frame.
            float normTime = timer / acquireDuration;

            float scaleFraction = BasicInterpolation.Interpolate(acquireScaleInterp, normTime);
            float moveFraction = BasicInterpolation.Interpolate(acquireMoveInterp, normTime);
            // The scale shrinks from the authored size toward zero as the curve rises from 0 to 1.
            Vector3 newScale = (1.0f - scaleFraction) * defaultMovableScale;

            // The start point is recomputed from the parent every frame and the end point tracks
            // the player's current position. A moveFraction of 0.5 puts the object halfway between
            // them.
            Vector3 posWorldSpace = movableRoot.parent.TransformPoint(defaultMovablePos);
            Vector3 newPos = (acquiringPlayer != null) ? Vector3.Lerp(posWorldSpace, acquiringPlayer.transform.position, moveFraction) : posWorldSpace;

            movableRoot.position = newPos;
            movableRoot.localScale = newScale;
        }
        else
        {
            HidePickUp();
        }
    }

    private void UpdateHidden(float dt)
    {
        timer += dt;

        // HidePickUp resets the timer, so with the defaults the pickup returns 0.25 + 1.75 = 2 s
        // after it was picked up.
        if (timer >= timeHiddenAfterPickUp)
        {
            ShowPickUp();
        }
    }

    public void ShowPickUp()
    {
        state = State.Idle;
        acquiringPlayer = null;

        col.enabled = true;

        movableRoot.localPosition = defaultMovablePos;
        movableRoot.localScale = defaultMovableScale;
        movableRoot.gameObject.SetActive(true);
        breakableRoot.gameObject.SetActive(true);

        // Clears any leftover breaking particles so the pickup reappears without them.
        breakingFX.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    public void StartPickingUp(LogicPlayer player)
	{
        timer = 0.0f;
        acquiringPlayer = player;
        state = State.Acquiring;
        // Disabling the collider blocks further triggers during the animation, on top of the state
        // check.
        col.enabled = false;

        breakableRoot.gameObject.SetActive(false);
        movableRoot.gameObject.SetActive(true);

        // Below a speed of 1 (squared magnitude 1), the player's forward replaces the velocity so
        // Normalize gets a usable direction.
        Vector3 fxDir = player.Car.Velocity;
        if (fxDir.sqrMagnitude < 1.0f)
        {
            fxDir = player.transform.forward;
        }
        fxDir.Normalize();

        // LookAt with world up turns the particle system to face along fxDir.
        breakingFX.transform.LookAt(breakingFX.transform.position + fxDir, new Vector3(0.0f, 1.0f, 0.0f));

        breakingFX.Play(true);
    }

    public void HidePickUp()
    {
        timer = 0.0f;
        acquiringPlayer = null;

        state = State.Hidden;
        col.enabled = false;

        movableRoot.gameObject.SetActive(false);
        breakableRoot.gameObject.SetActive(false);
    }

    public PowerUpType ChoosePowerUp(LogicPlayer player)
    {
        PowerUpType pType;
        // The custom table is used only when the mode allows it, the flag is set, and the list is
        // non-empty with a positive total; otherwise the general per-mode tables apply.
        if (UseCustomPowerUpChances() && totalPowerUpChances > 0.0f && powerUpChances.Count > 0)
        {
            currPowerUpChances.Clear();
            currPowerUpChances.AddRange(powerUpChances);

            pType = PickPowerUpFromCustomChances(ref currPowerUpChances, player.LastPowerUp);
        }
        else
        {
            pType = PickGeneralPowerUp(player);
        }

        return pType;
    }

    public bool UseCustomPowerUpChances()
    {
        RaceManager raceMgr = Shared.ObjectTracker.GetObject<RaceManager>();

        // TimeTrial, DestructionDerby, Destruction and any unlisted type always use the general
        // tables.
        switch (raceMgr.RaceType)
        {
            case RaceType.NormalRace:
            case RaceType.BattleRace:
            case RaceType.DeathRace:
            case RaceType.Elimination:
                {
                    return useCustomPowerUpChances;
                }

            default:
                {
                    return false;
                }
        }
    }

    private PowerUpType PickGeneralPowerUp(LogicPlayer p)
    {
        // Stays Invalid for race types with no case below.
        PowerUpType pt = PowerUpType.Invalid;
        RaceManager raceMgr = Shared.ObjectTracker.GetObject<RaceManager>();
        switch (raceMgr.RaceType)
        {
            case RaceType.BattleRace:
            case RaceType.NormalRace:
            case RaceType.Elimination:
                {
                    pt = PickGeneralPowerUpRace(p, raceMgr);
                    break;
                }

            case RaceType.TimeTrial:
                {
                    pt = PickGeneralPowerUpTimeTrial(p, raceMgr);
                    break;
                }

            case RaceType.DestructionDerby:
                {
                    pt = PickGeneralPowerUpDestructionDerby(p, raceMgr);
                    break;
                }

            case RaceType.Destruction:
                {
                    pt = PickGeneralPowerUpDestruction(p, raceMgr);
                    break;
                }

            case RaceType.DeathRace:
                {
                    pt = PickGeneralPowerUpRace(p, raceMgr);
                    break;
                }

            default:
                {
                    
                    break;
                }
        }

        return pt;
    }

    private PowerUpType PickGeneralPowerUpRace(LogicPlayer p, RaceManager raceMgr)
    {
        PowerUpAssignmentInfo pwrUpAssignInfo = VehicleManager.Instance.powerUpAssignmentInfo;

        // The top sorted player counts as the leader, and the gap picks a band. The bands are
        // tested in order, so the thresholds must increase. For example, with bands at 50 and 150,
        // a player 80 behind gets mediumDistPowerUps.
        float firstPlayerDist = raceMgr.SortedPlayers[0].RacedDistance;
        float playerDist = p.RacedDistance;
        float distDiff = firstPlayerDist - playerDist;
        List<PairPowerUpChances> pwrUpChances;

        // A gap of zero or less, as for the leader or anyone level with or ahead of them, uses the
        // first-place table.
        if (distDiff <= 0.0f)
        {
            pwrUpChances = pwrUpAssignInfo.firstPosPowerUps;
        }
        else if (distDiff < pwrUpAssignInfo.distToConsiderCloseToFirst)
        {
            pwrUpChances = pwrUpAssignInfo.closeToFirstPowerUps;
        }
        else if (distDiff < pwrUpAssignInfo.mediumDistFromFirst)
        {
            pwrUpChances = pwrUpAssignInfo.mediumDistPowerUps;
        }
        else if (distDiff < pwrUpAssignInfo.veryFarFromFirst)
        {
            pwrUpChances = pwrUpAssignInfo.farFromFirstPowerUps;
        }
        else
        {
            pwrUpChances = pwrUpAssignInfo.veryFarPowerUps;
        }

        currPowerUpChances.Clear();
        currPowerUpChances.AddRange(pwrUpChances);

        PowerUpType pt = PickPowerUpFromCustomChances(ref currPowerUpChances, p.LastPowerUp);
        return pt;
    }

    private PowerUpType PickGeneralPowerUpTimeTrial(LogicPlayer p, RaceManager raceMgr)
    {
        PowerUpAssignmentInfo pwrUpAssignInfo = VehicleManager.Instance.powerUpAssignmentInfo;
        List<PairPowerUpChances> pwrUpChances = pwrUpAssignInfo.timeTrialPowerUps;

        currPowerUpChances.Clear();
        currPowerUpChances.AddRange(pwrUpChances);

        PowerUpType pt = PickPowerUpFromCustomChances(ref currPowerUpChances, p.LastPowerUp);
        return pt;
    }

    private PowerUpType PickGeneralPowerUpDestructionDerby(LogicPlayer p, RaceManager raceMgr)
    {
        PowerUpAssignmentInfo pwrUpAssignInfo = VehicleManager.Instance.powerUpAssignmentInfo;

        // Kills behind the top sorted player select the table: 0 uses first, 1 to 2 uses mid, and
        // 3 or more uses lagging. A negative difference also falls into mid because it is at most
        // 2.
        int firstPlayerKills = raceMgr.SortedPlayers[0].Stats.numWreckedPlayers;
        int playerKills = p.Stats.numWreckedPlayers;
        int killsDiff = firstPlayerKills - playerKills;
        List<PairPowerUpChances> pwrUpChances;

        if (killsDiff == 0)
        {
            pwrUpChances = pwrUpAssignInfo.destructionDerbyFirstPowerUps;
        }
        else if (killsDiff <= 2)
        {
            pwrUpChances = pwrUpAssignInfo.destructionDerbyMidPowerUps;
        }
        else
        {
            pwrUpChances = pwrUpAssignInfo.destructionDerbyLaggingPowerUps;
        }


        currPowerUpChances.Clear();
        currPowerUpChances.AddRange(pwrUpChances);

        PowerUpType pt = PickPowerUpFromCustomChances(ref currPowerUpChances, p.LastPowerUp);
        return pt;
    }

    private PowerUpType PickGeneralPowerUpDestruction(LogicPlayer p, RaceManager raceMgr)
    {
        PowerUpAssignmentInfo pwrUpAssignInfo = VehicleManager.Instance.powerUpAssignmentInfo;

        currPowerUpChances.Clear();
        currPowerUpChances.AddRange(pwrUpAssignInfo.destructionEventPowerUps);

        PowerUpType pt = PickPowerUpFromCustomChances(ref currPowerUpChances, p.LastPowerUp);
        return pt;
    }

    private PowerUpType PickPowerUpFromCustomChances(ref List<PairPowerUpChances> chances, PowerUpType lastPowerUp)
    {
        float totalChances = CalculateTotalChances(ref chances, lastPowerUp);

        // The loop subtracts each weight until the remainder drops below one. For example, weights
        // 2, 1, 1 (total 4) with randVal 2.5 leave 0.5 after the first entry, and 0.5 < 1 picks
        // index 1.
        float randVal = Random.value * totalChances;
        // The last entry is the default, which also catches randVal equal to the total, since
        // Random.value can return 1.
        int finalIdx = chances.Count - 1;
        for (int i = 0; i < (chances.Count - 1); i++)
        {
            PairPowerUpChances pwrUpChance = chances[i];
            if (randVal < pwrUpChance.chances)
            {
                finalIdx = i;
                break;
            }
            else
            {
                randVal -= pwrUpChance.chances;
            }
        }

        return chances[finalIdx].powerUp;
    }

    private float CalculateTotalChances(ref List<PairPowerUpChances> chances, PowerUpType lastPowerUp)
    {
        // Counts entries that differ from the last power-up. Only if at least one exists are the
        // matching entries removed, so a table holding only the last type still returns it.
        int validChances = 0;
        for (int i = 0; i < chances.Count; i++)
        {
            if (chances[i].powerUp != lastPowerUp)
            {
                ++validChances;
            }
        }

        // Remove pairs with the same power-up type if we can!
        if (validChances > 0)
        {
            // Iterating backwards keeps RemoveAt from shifting entries that have not been checked
            // yet.
            for (int i = chances.Count - 1; i >= 0; i--)
            {
                if (chances[i].powerUp == lastPowerUp)
                {
                    chances.RemoveAt(i);
                }
            }
        }

        // Recalculate the total amount of chances, based on what has been left on the list!
        float totalChances = 0.0f;
        // The total covers only what is left; for example, Boost 2, Missile 1 and Shield 1 with
        // Boost last gives a total of 2.
        for (int i = 0; i < chances.Count; i++)
        {
            totalChances += chances[i].chances;
        }

        return totalChances;
    }
}
