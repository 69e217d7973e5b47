/*
 * Adjusts an AI player's skill during a race so it stays near a target raced-distance gap relative
 * to the car at index 0 in the race manager's list. The constructor derives the skill range and
 * the start and end target gaps once, from the player's index. Update calls DoUpdate at random
 * intervals and writes the result into the AI player's Skill.
 */
using UnityEngine;
using Shared; using Shared.DebugInfo;

public class AIRaceScript {
	AIPlayer aiPlayer;

	/// <summary>
	/// These three defaults apply only until FillSkillInfo runs; without a race manager, only
	/// defaultSkill is replaced.
	/// </summary>
	float defaultSkill = 0.5f;
	float maxSkill = 0.75f;
	float minSkill = 0.25f;

	float distAheadStart = 100;
	float distAheadEnd;

	float timer;
	float nextUpdateTime;

	float distAhead;
	public float DistAhead { get { return distAhead; } }
	float idealDistAhead;
	public float IdealDistAhead { get { return idealDistAhead; } }

	public AIRaceScript(AIPlayer aiPlayer) {
		this.aiPlayer = aiPlayer;
		FillSkillInfo();
	}

	void FillSkillInfo() {
		defaultSkill = aiPlayer.Skill;
		RaceManager raceMgr = aiPlayer.RaceMgr;
		// Maps player index 1 to 0 and index 7 to 1, clamped; a null player counts as index 1.
		// Index 4 gives (4-1)/6 = 0.5, so each lerp below lands midway.
		float playerIndexNorm = Mathf.Clamp01(((aiPlayer.Player != null? aiPlayer.Player.PlayerIndex : 1) - 1) / 6f);
		if(raceMgr != null) {
			float maxSkillOffset = Mathf.Lerp(raceMgr.maxSkillOffset, raceMgr.minSkillOffset, playerIndexNorm);
			// Lower players get a wider skill range and larger target gaps; later indices shrink
			// both toward the min settings.
			float minSkillOffset = Mathf.Lerp(-raceMgr.minSkillOffset, -raceMgr.maxSkillOffset, playerIndexNorm);
			minSkill = defaultSkill + minSkillOffset;
			maxSkill = defaultSkill + maxSkillOffset;

			distAheadStart = Mathf.Lerp(raceMgr.maxDistAheadStart, raceMgr.minDistAheadStart, playerIndexNorm);
			distAheadEnd = Mathf.Lerp(raceMgr.maxDistAheadEnd, raceMgr.minDistAheadEnd, playerIndexNorm);

		}
	}

	public void Update(float dt) {
		timer += dt;
		// nextUpdateTime starts at 0, so the first Update recomputes skill at once.
		if(timer >= nextUpdateTime) {
			float skill = DoUpdate();
			aiPlayer.Skill = skill;
			float rnd = (float)aiPlayer.Random.NextDouble();
			nextUpdateTime = timer + Mathf.Lerp(aiPlayer.minSkillUpdateDelay, aiPlayer.maxSkillUpdateDelay, rnd);
		}
	}

	float DoUpdate() {
		float skill = defaultSkill;

		LogicPlayer player = aiPlayer.Player;

		// Finished players and index 0 keep the base skill unchanged.
		if(player.FinishedRace || player.PlayerIndex == 0) {
			return skill;
		}


		RaceManager raceMgr = aiPlayer.RaceMgr;
		AITrackSection aiTrack = raceMgr.aiTrack;
		float racedDistance = player.RacedDistance;

		float totalRaceDistance = raceMgr.NumLaps * aiTrack.TotalTrackDistance;
		float distFraction = Mathf.Clamp01(racedDistance / totalRaceDistance);

		// The target gap moves from distAheadStart to distAheadEnd as the race progresses.
		idealDistAhead = Mathf.Lerp(distAheadStart, distAheadEnd, distFraction);		
		LogicPlayer playerAhead = raceMgr.Cars[0].Player;
		distAhead = racedDistance - playerAhead.RacedDistance;

		// A positive error means the player is short of its target gap, so skill rises toward
		// maxSkill. With an ideal gap of 50, an actual gap of 20 and distForMaxSkillOffset of 60,
		// the error is 0.5 and skill is halfway from default to max.
		float distFractionError = Mathf.Clamp((idealDistAhead - distAhead) / raceMgr.distForMaxSkillOffset, -1, 1);
		if(distFractionError >= 0) {
			skill = Mathf.Lerp(defaultSkill, maxSkill, distFractionError);
		}
		else {
			skill = Mathf.Lerp(defaultSkill, minSkill, -distFractionError);
		}

		skill = Mathf.Clamp01(skill);
		return skill;
	}
}
