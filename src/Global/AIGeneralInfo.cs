using UnityEngine;

public class AIGeneralInfo : MonoBehaviour
{
    private static AIGeneralInfo instance; //TUTORIAL: this instance is here is just for better implementation, since the class will be part of the scene

    public float timeBetweenPowerUpChecks = 1;
    public float timePowerUpChecksMagnetFactor = 0.25f;//TUTORIAL: magnet checking is faster
    public float maxCurvatureAheadToBoost = 25f;
    public float distAheadToUseMissile = 250f;
    public float maxDistToUse8Ball = 100f;
    public float maxAngleToUse8Ball = 10f;
    public float healthFactorToRepairSkill0 = 0.5f;
    public float healthFactorToRepairSkill1 = 0.75f;
    public float maxDistToTriggerEMP = 25f;
    public float maxTimeToKeepEMP = 20f;
    public float distToLeaveMagnetObj = 125f;
    public float maxAngleToLeaveMagnetObj = 15f;
    public float maxTimeToKeepObjOnTop = 12f;

    public PowerUpAIInfo boostInfo;
    public PowerUpAIInfo missileInfo;
    public PowerUpAIInfo ball8Info;
    public PowerUpAIInfo springTrapInfo;
    public PowerUpAIInfo repairInfo;
    public PowerUpAIInfo shieldInfo;
    public PowerUpAIInfo magnetInfo;
    public PowerUpAIInfo empInfo;

    //TUTORIAL: lets the globals be accessible to everyone
    public static AIGeneralInfo Instance
    {
        get
        {
            return (instance != null) ? instance : Create();
        }
    }

    //TUTORIAL: just to make sure we always have a manipulator available even if it not present on the scene
    public static AIGeneralInfo Create()
    {
        if (instance == null)
        {
            instance = FindObjectOfType<AIGeneralInfo>();
            if (instance == null)
            {
                instance = new GameObject("AI General Info").AddComponent<AIGeneralInfo>();
                instance.Init();
            }
        }
        return instance;
    }

    //We dont let other generals overwrite the current
    void Start()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        else
        {
            instance = this;
        }
        //TUTORIAL: makes sure this object will not be destroyed by loading scenes
        DontDestroyOnLoad(gameObject);
        Init();
    }

    //TUTORIAL: have other methods if neccesary run on Start()
    private void Init()
    {

    }

    //TUTORIAL: used to hold all relevant info about powerup the AI should follow
    [System.Serializable]
    public struct PowerUpAIInfo
    {
        public float minTimeWithPowerUpToUse;//TUTORIAL: the time the powerup cant use a powerup needs to exceed to use
        public float chancesUsingSkill0;
        public float chancesUsingSkill1;
    }
}
