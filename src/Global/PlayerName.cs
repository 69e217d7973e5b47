/*
 * Shows a car's name as floating 3D text above the car and fades or hides it based on the race
 * state. Create builds the text object under the car, sizes and centres it, then calls Init, which
 * caches the components and gives the text its own material. Update does nothing until Init has
 * run. Each frame it reads the RaceManager from ObjectTracker and picks a fade rule from the car's
 * input type and whether the game is online.
 */
using Shared;
using Cinemachine;
using Shared.Inputs;
using UnityEngine;

public class PlayerName : MonoBehaviour
{
    #region Fields

    /// <summary>
    /// Seconds of race time over which DissolvePlayerName fades the label from opaque to invisible.
    /// </summary>
    public const float TimeToDissolvePlayerName = 5f;
    public const int PlayerNameRenderQueue = 3100;
    
    private bool initialized = false;
    private Vehicle.RaceCar car;
    private string carName;
    private InputType inputType;
    MeshRenderer meshRenderer;
    TextMesh textMesh;
    Material material;
    #endregion

    #region Properties

    public bool Initialized
    {
        get { return initialized; }
    }

    #endregion

    #region Public Methods

    private void Update()
    {
        // Create calls Init before returning, so a label built through Create never skips this
        // check after its first frame.
        if (!initialized) return;

        RaceManager raceMgr = ObjectTracker.GetObject<RaceManager>();

        // Check cases of LocalClient, server or single player and update accordingly 
        if (car.InputType == InputType.Synchronized)
        {
            // Synchronized cars lose the label as soon as the race starts, with no fade.
            if (raceMgr.CurrState == RaceState.InRace)
            {
                gameObject.SetActive(false);
                return;
            }

            if (raceMgr.CurrState == RaceState.Countdown)
            {
                CountdownState cs = raceMgr.StateMachine.GetState<CountdownState>((int)RaceState.Countdown);
                // Alpha falls linearly as the countdown timer rises: Timer 0 gives 1, Timer 1.5
                // gives 0.5, and Timer 3 or more is clamped to 0.
                float alpha = Mathf.Clamp01(1 - (cs.Timer) / 3f);
                textMesh.color = new Color(1f, 1f, 1f, alpha);
            }
        }
        else if (raceMgr.IsOnlineGame == false) // One Player
        {
            if (raceMgr.CurrState == RaceState.InRace)
            {
                DissolvePlayerName(raceMgr);
            }
        }
        else if (car.InputType != InputType.Local && raceMgr.CurrState == RaceState.InRace)
        {
            DissolvePlayerName(raceMgr);
        }
    }
    
    #endregion

    #region Static Methods

    public void Init(Vehicle.RaceCar car, string name)
    {
        this.car = car;
        this.carName = name;
        this.inputType = car.InputType;
        textMesh = GetComponent<TextMesh>();
        meshRenderer = GetComponent<MeshRenderer>();
        // The renderer's material is copied so the render queue change applies to this label alone
        // and not to the font material used by other labels.
        material = new Material(meshRenderer.material);
        material.renderQueue = PlayerNameRenderQueue;
        meshRenderer.material = material;
        initialized = true;
    }

    /// <summary>
    /// Creates a player name above the car with a specific text, parented to the car
    /// </summary>
    /// <param name="car">Car used as parent of the playername</param>
    /// <param name="name">Text shown by the playername</param>
    /// <returns>The fully created playername</returns>
    public static PlayerName Create(Vehicle.RaceCar car, string name)
    {
        GameObject obj = new GameObject("Player Name");

        obj.transform.parent = car.transform;
        obj.transform.localRotation = Quaternion.identity;
        obj.transform.localScale = new Vector3(1, 1, 1);
        obj.transform.position = car.transform.position + new Vector3(0f, 3.5f, 0f);

        VehicleManager vMgr = VehicleManager.Instance;

        obj.AddComponent<MeshRenderer>();
        TextMesh textMesh = obj.AddComponent<TextMesh>();

        MeshRenderer meshRenderer = obj.GetComponent<MeshRenderer>();
        meshRenderer.material = vMgr.visualParams.playersNameFont.material;
        textMesh.font = vMgr.visualParams.playersNameFont;
        textMesh.fontSize = 100;
        textMesh.characterSize = 0.1f;
        textMesh.fontStyle = FontStyle.Normal;
        textMesh.alignment = TextAlignment.Center;
        textMesh.text = name;
        
        // Rotation is reset before the bounds are read, so the measured size is that of unrotated
        // text. The label is then moved left by half that width and raised by its height above the
        // 3.5 offset.
        obj.transform.rotation = Quaternion.identity;
        var size = meshRenderer.bounds.size;
        obj.transform.localPosition = new Vector3(-0.5f*size.x, 3.5f + size.y, 0f);
        obj.transform.localRotation = Quaternion.identity;

        PlayerName playerName = obj.AddComponent<PlayerName>();
        playerName.Init(car, name);

        return playerName;
    }

    #endregion
    
    #region Private Methods

    void DissolvePlayerName(RaceManager raceMgr)
    {
        // RaceTime at or past 5 seconds makes the label transparent and deactivates it. Before
        // that, alpha is 1 - RaceTime / 5, so 2 seconds gives 0.6.
        if (raceMgr.RaceTime >= TimeToDissolvePlayerName)
        {
            textMesh.color = new Color(1f, 1f, 1f, 0f);
            gameObject.SetActive(false);
        }
        else
        {
            float alpha = 1 - raceMgr.RaceTime / TimeToDissolvePlayerName;
            textMesh.color = new Color(1f, 1f, 1f, alpha);
        }

    }
    
    #endregion
}
