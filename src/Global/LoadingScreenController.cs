using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Shared.Menus;
using Shared.Inputs;

public class LoadingScreenController : MonoBehaviour
{
    public UUILabelWithButton finishLoadingSentence;
    public RawImage bgTextureRenderer;
    public ShaderVariantCollection shaderVariants;

    private string sceneToLoad = "";
    private bool loadingMenu;
    private bool finishedLoading = false;
    private AsyncOperation loadingOperationInfo;

    private GamepadInputs inputs = new GamepadInputs(); // generic abstraction over gamepad and keyboard

    private InputType inputType;
    private Rewired.Player inputPlayer;


    void Start()
    {
        GameSetupInfo gameSetupInfo = GameSetupInfo.Instance;
        sceneToLoad = gameSetupInfo.levelToLoad;

        Logger.Log(LogChannels.Menus, "Loading scene: " + sceneToLoad);
        loadingOperationInfo = SceneManager.LoadSceneAsync(sceneToLoad, LoadSceneMode.Single);
        loadingMenu = sceneToLoad == GameConstants.MenusScene;

        finishedLoading = false;
        inputType = gameSetupInfo.DefaultInputType;
        inputPlayer = gameSetupInfo.userInfo.RewiredPlayer;

        SelectRandomBackgroundImage();
        finishLoadingSentence.gameObject.SetActive(false);
    }

    void Update()
    {
        if (!finishedLoading)
        {
            if (loadingOperationInfo.isDone)
            {
                finishedLoading = true;

                if(loadingMenu)
                {
                    // the menus manager already has a loading screen transition, so no need for this one
                    Destroy(gameObject);
                }
                else
                {
                    // display that we finished loading the game and pause it until the user moves forward
                    finishLoadingSentence.gameObject.SetActive(true);
                    Time.timeScale = 0.0f;
                }
            }
        }
        else
        {
            if (inputPlayer != null)
            {
                inputs.Update(inputPlayer);
            }
            else
            {
                inputs.Update(inputType);
            }

            shaderVariants.WarmUp();

            // on press of any of these buttons, allow going to the next level
            GameSetupInfo gameSetupInfo = GameSetupInfo.Instance;
            bool shouldExit = inputs.aPressed || inputs.startPressed || gameSetupInfo.wantsToGoBackToInitialScreen || gameSetupInfo.wantsToGoToControllerDisconnectedScreen;
            if (inputType == InputType.Keyboard)
            {
                shouldExit = shouldExit || Input.GetKey(KeyCode.Return);
            }

            if (shouldExit)
            {
                Time.timeScale = 1.0f;
                Destroy(gameObject);

                // Merge scenes so systems common to both scenes can access all the gameobjects they need
                Scene loadingScene = SceneManager.GetSceneByName("loading");
                Scene mainScene = SceneManager.GetSceneByName(sceneToLoad);

                SceneManager.MergeScenes(loadingScene, mainScene);

                if (loadingScene.isLoaded)
                    SceneManager.UnloadSceneAsync(loadingScene);
            }
            else
            {
                // block the game with a loading screen until the user decides to move forward
                Time.timeScale = 0.0f;
            }

        }
    }

    void SelectRandomBackgroundImage()
    {
        LevelManager lvlManager = LevelManager.Instance;
        string levelName = GameSetupInfo.Instance.levelName;

        TrackInfo trackInfo = null;

        if (lvlManager != null)
        {
            trackInfo = lvlManager.GetTrackInfo(levelName);
        }

        if (trackInfo != null && trackInfo.loadingTextures != null && trackInfo.loadingTextures.Length > 0)
        {
            int textureIndex = Random.Range(0, trackInfo.loadingTextures.Length);
            Texture2D bgTexture = trackInfo.loadingTextures[textureIndex];
            bgTextureRenderer.texture = bgTexture;
        }
    }
}
