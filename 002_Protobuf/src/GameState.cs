/*
 * Coordinates additive scene loading. The first instance to wake loads a shared scene alongside
 * the menu, and static helpers swap a level in or return to the menu. All progress lives in one
 * static SharedState, which every GameState instance sees across scenes. When a level scene
 * finishes loading, the instance makes it active and spawns the prefab whose name matches the
 * chosen game mode.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameState : MonoBehaviour
{
    public class SharedState
    {
        public bool sharedSceneLoaded = false;

        public GameObject mainMenu = null;

        public string levelName = string.Empty;
        public string gameMode = string.Empty;
    }

    public static SharedState sharedState = new SharedState();

    public string sharedScene = "Shared";

    public string gameMode;
    public GameObject[] supportedGameModes;

	public void Awake()
	{
        // This flag stops a later GameState, waking in another scene, from loading the shared
        // scene a second time.
        if(sharedState.sharedSceneLoaded == false)
        {
            sharedState.mainMenu = GameObject.Find("MainMenu");

            SceneManager.LoadScene(sharedScene, LoadSceneMode.Additive);
            sharedState.sharedSceneLoaded = true;
        }
    }

    private void OnEnable()
    {
        SceneManager.sceneLoaded += SceneLoaded;
    }

    private void OnDisable()
    {
        SceneManager.sceneLoaded -= SceneLoaded;
    }

    private void SceneLoaded(Scene scene, LoadSceneMode mode)
    {
        Debug.Log("Scene loaded: " + scene.name);
        // The shared scene is skipped so it never becomes the active scene or spawns a game mode.
        if (scene.name == sharedScene) return;

        SceneManager.SetActiveScene(scene);

        //Load gamemode.
        if (sharedState.gameMode.Length == 0)
        {
            // A level opened directly, without going through LoadLevel, falls back to this
            // instance's configured mode.
            sharedState.gameMode = this.gameMode;
        }

        // If no prefab matches, which includes an empty mode name, nothing is spawned. The clone
        // is renamed GameMode so that lookups by that name find it.
        GameObject prefab = System.Array.Find(supportedGameModes, mode => mode.name == sharedState.gameMode);
        if(prefab != null)
        {
            GameObject.Instantiate(prefab).name = "GameMode";
        }
    }

    public static AsyncOperation LoadLevel(string levelName, string gameMode)
    {
        sharedState.gameMode = gameMode;
        sharedState.levelName = levelName;

        sharedState.mainMenu.SetActive(false);

        return SceneManager.LoadSceneAsync(levelName, LoadSceneMode.Additive);
    }

    public static void LoadMainMenu()
    {
        if(sharedState.levelName.Length > 0)
        {
            SceneManager.UnloadSceneAsync(sharedState.levelName);
        }

        sharedState.levelName = string.Empty;
        sharedState.gameMode = string.Empty;

        if (sharedState.mainMenu == null)
        {
            SceneManager.LoadSceneAsync("MainMenu").completed += (obj) =>
            {
                sharedState.mainMenu = GameObject.Find("MainMenu");
            };
        }
        else
        {
            SceneManager.SetActiveScene(SceneManager.GetSceneByName("MainMenu"));
            sharedState.mainMenu.SetActive(true);
        }
    }

    public static void ReloadScene()
    {
        SceneManager.UnloadSceneAsync(sharedState.levelName);
        SceneManager.LoadSceneAsync(sharedState.levelName, LoadSceneMode.Additive);
    }
}
