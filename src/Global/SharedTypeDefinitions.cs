/*
 * Declares a global delegate, enums and a serializable pair used across the game. The derby center
 * state reads RaceState to force its bid during PreRace and Countdown. RaceTypeMask and
 * VehicleClass are flag sets built by shifting 1, so their values combine with OR and test
 * bitwise.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate AITrackLink SelectNextLinkDelegate(List<AITrackLink> links);
public enum ActionType
{
    Accelerate,
    Brake,
    Steer,
    Drift,
    UsePowerUp,
    Respawn,
    Pause,
    LookAround,

    Count
}

public enum Axis
{
    X,
    Y,
    Z
}

public enum DifficultyType
{
    Easy,
    Medium,
    Hard,

    Count
}

public enum GameType
{
    SingleRace,
    Career,
    Online,

    Count
}

public enum HintsActivationState
{
    Off,
    NextRace,
    Always,

    Count
}

public enum InteractiveElemType
{
    Scissors,
    Octopus,
    Roulette,
    CornHalfPipe,
    FlyingCoals,
    SpinningTop,
    MovingToyTrain,

    Count
}

public enum NumLapsType
{
    Default,
    One,
    Two,
    Three,
    Four,
    Five,

    Count
}

public enum OnlineRaceState
{
    InLobby,
    ReadyToRace,
    Playing,

    Count
}

/// <summary>
/// Serializable lets Unity store and edit these pairs, for example in inspector arrays.
/// </summary>
[Serializable]
public struct PairPowerUpChances
{
    public PowerUpType powerUp;
    public float chances;
}

/// <summary>
/// Invalid is -1, so Boost is 0 and Count is 8.
/// </summary>
public enum PowerUpType
{
    Invalid = -1,

    Boost,
    Spring, 
    Missile, 
    EightBall,
    Repair,
    Shield, 
    Magnet,
    EMP, 

    Count
}

public enum RaceState
{
    PreRace,
    Countdown,
    InRace,
    Paused,
    RaceFinished,

    Count
}

public enum RaceType
{
    BattleRace, 
    NormalRace, 
    TimeTrial, 
    Elimination, 
    DestructionDerby, 
    Destruction,
    DeathRace,

    Count
}

[Flags]
public enum RaceTypeMask
{
    /// <summary>
    /// Each bit index equals the RaceType value; DestructionDerby is 4, so its mask is 16.
    /// </summary>
    BattleRaceMask = 1 << (int)RaceType.BattleRace,
    NormalRaceMask = 1 << (int)RaceType.NormalRace, 
    TimeTrialMask = 1 << (int)RaceType.TimeTrial, 
    EliminationMask = 1 << (int)RaceType.Elimination, 
    DestructionDerbyMask = 1 << (int)RaceType.DestructionDerby, 
    DestructionMask = 1 << (int)RaceType.Destruction,
    DeathRaceMask = 1 << (int)RaceType.DeathRace,
    /// <summary>
    /// 255 sets bits 0 to 7, covering all seven race types with one bit to spare.
    /// </summary>
    All = 255
}

public enum UnlockCriteriaType
{
    Always,
    PointsInCareer,
    FinishCup,
    CompletelyUpgradeCar,

    Count
}


public enum UnlockState
{
    Locked,
    RecentlyUnlocked,
    Unlocked,

    Count
}

public enum UpgradeType
{
    Engine,
    Tyres,
    Boost,
    Gearbox, 
    Weight, 
    Drift,

    Count
}

[Flags]
public enum VehicleClass
{
    None = 0,
    WhackyCars = 1 << 0,
    MuscleCars = 1 << 1,
    GranTurismo = 1 << 2,
    Supercars = 1 << 3,
    SingleSeaters = 1 << 4,
    /// <summary>
    /// AllCategories is 31, bits 0 to 4; None is 0, so an empty set tests as no class.
    /// </summary>
    AllCategories = WhackyCars | MuscleCars | GranTurismo | Supercars | SingleSeaters,
}
