/*
 * Manages a single persistent music player for menu and race music. Create or Start establishes
 * one instance. Init then reads the saved music volume, builds a 2D looping AudioSource and calls
 * PrepareThemes. PrepareThemes flattens the enabled playlists into a favourites list and a
 * weighted game list, then picks a random prime step and a random starting index. PlayGameTheme
 * plays the first few races from favourites and then walks the game list by that step, while
 * PlayTheme applies each theme's clip, mixer and volume. UpdateUserPrefs applies saved playlist
 * and song settings and rebuilds the lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

using Shared;


public class STC2MusicManager : MonoBehaviour
{
    // Enums
    public enum MusicPlayState
    {
        /// <summary>
        /// -1 and the Count sentinel sit outside the values used as real states.
        /// </summary>
        NotPlaying = -1,

        MenuSong = 0,
        FirstGames,
        NormalGame,

        Count
    };

    public enum SongType
    {
        Disabled = 0,
        Normal,
        Favourite,

        Count
    };

    // Data structs
    [Serializable]
    public class MusicThemeInfo
    {
        public AudioClip clip;
        public AudioMixerGroup outputMixerGroup;

        public string title = "";
        public string author = "";
        public string album = "";

        public SongType type = SongType.Normal;

        [Range(0, 1)]
        public float volume = 1;

        [Range(0, 1)]
        public float spatialBlend = 0;

        [Range(0, 1.1f)]
        public float soundReverbZoneMix = 1.0f;
    }

    [Serializable]
    public class PlayingList
    {
        public string nonLocName = "";
        public bool enabled = true;
        public List<MusicThemeInfo> songs = new List<MusicThemeInfo>();
    }


    // Private members
    private static STC2MusicManager instance = null;

    private bool initialized = false;

    private AudioSource audioSource;
    private float volume = 1.0f;
    /// <summary>
    /// Favourite songs appear twice here, so they are twice as likely to come up as normal songs.
    /// </summary>
    private List<MusicThemeInfo> gameThemes = new List<MusicThemeInfo>();
    private List<MusicThemeInfo> favouriteThemes = new List<MusicThemeInfo>();
    private MusicThemeInfo currTheme = null;
    private MusicPlayState playState = MusicPlayState.NotPlaying;
    /// <summary>
    /// Step used to walk the theme lists. When a list's size is not a multiple of it, the walk
    /// visits every entry before repeating.
    /// </summary>
    private int primeNumber = 17;
    /// <summary>
    /// Shared by both lists: it indexes favouriteThemes in FirstGames and gameThemes in NormalGame.
    /// </summary>
    private int index = 0;
    private int numGameThemesPlayed = 0;
    /// <summary>
    /// The number of races that open with a favourite, capped by how many favourites exist.
    /// </summary>
    private int numIniFavouriteSongs = 0;
    private bool paused = false;
    private float timer = 0;

    // Inspector
    public MusicThemeInfo menuMusic;
    public PlayingList[] playingLists;
    public float minDistance = 1000;
    public float maxDistance = 2000;
    public int maxFavouriteInitialSongs = 3;
    
    public readonly int[] RandomPrimeIndexers = { 17, 29, 47, 59, 71, 89 };

    // Properties
    public static STC2MusicManager Instance
    {
        get { return instance; }
    }

    public bool Initialized
    {
        get { return initialized; }
    }

    public MusicPlayState PlayState
    {
        get { return playState; }
    }

    public float Volume
    {
        get { return volume; }
        // Each theme's own volume multiplies the master volume, so changing the volume keeps the
        // relative levels of themes.
        set {
            volume = value;

            MusicThemeInfo currTheme = CurrTheme;
            if (currTheme != null)
                audioSource.volume = value * currTheme.volume;
            else
                audioSource.volume = value;
        }
    }

    public MusicThemeInfo CurrTheme
    {
        get
        {
            return currTheme;
        }
    }

    public MusicThemeInfo CurrentThemeFromIndex
    {
        get
        {
            MusicThemeInfo newTheme = null;

            if (playState == MusicPlayState.MenuSong)
            {
                newTheme = menuMusic;
            }
            else if (playState == MusicPlayState.FirstGames)
            {
                // The bounds checks return null instead of throwing when the index belongs to the
                // other list or the lists were rebuilt smaller.
                if (index < favouriteThemes.Count)
                    newTheme = favouriteThemes[index];
            }
            else if (playState == MusicPlayState.NormalGame)
            {
                if (index < gameThemes.Count)
                    newTheme = gameThemes[index];
            }

            return newTheme;
        }
    }

    public bool Paused
    {
        get { return paused; }
    }

    public AudioSource Source
    {
        get 
        { 
            return audioSource; 
        }
    }

    //----

    public static STC2MusicManager Create()
    {
        // Reuses an instance already in the scene before creating one. Init's own guard stops a
        // later Start from initialising it twice.
        if (instance == null)
        {
            instance = FindObjectOfType<STC2MusicManager>();
            if (instance == null)
                instance = new GameObject("Music Manager").AddComponent<STC2MusicManager>();

            if (!instance.Initialized)
                instance.Init();
        }

        return instance;
    }

    // Start is called before the first frame update
    void Start()
    {
        // Singleton
        if (instance != null && instance != this)
        {
            // Destroys a duplicate's whole GameObject so only one instance survives scene loads.
            Destroy(this.gameObject);
            return;
        }
        else
        {
            instance = this;
        }

        DontDestroyOnLoad(this.gameObject);

        Init();
    }

    // Update is called once per frame
    void Update()
    {
        float dt = Time.deltaTime;

        timer += dt;
    }

    //----

    void Init()
    {
        if (initialized)
            return;

        // Prepare game
        GameSetupInfo.Create();

        // Without saved options, the volume stays at 1.
        BaseUserInfo setupInfo = BaseGameSetupInfo.BaseInst.userInfo;
        if (setupInfo != null && setupInfo.optionsInfo != null)
            volume = setupInfo.optionsInfo.MusicVolume;

        // Music source
        GameObject audioSrcGO = new GameObject("Main Music Source");
        audioSrcGO.transform.parent = transform;
        audioSource = audioSrcGO.AddComponent<AudioSource>();
        audioSource.loop = true;
        audioSource.rolloffMode = AudioRolloffMode.Linear;
        audioSource.minDistance = minDistance;
        audioSource.maxDistance = maxDistance;
        audioSource.spatialBlend = 0.0f;
        audioSource.volume = volume;
        audioSource.bypassEffects = true; // bypass all audio effects
        audioSource.dopplerLevel = 0.0f;

        PrepareThemes();

        initialized = true;
    }

    public void PrepareThemes()
    {
        // Prepare lists
        gameThemes.Clear();
        favouriteThemes.Clear();

        // Disabled playlists, and songs of type Disabled, add nothing to either list.
        for (int i = 0; i < playingLists.Length; ++i)
        {
            PlayingList playingList = playingLists[i];

            if (playingList.enabled)
            {
                for (int j = 0; j < playingList.songs.Count; ++j)
                {
                    MusicThemeInfo songInfo = playingList.songs[j];

                    switch (songInfo.type)
                    {
                        case SongType.Disabled:
                            {
                                break;
                            }

                        case SongType.Normal:
                            {
                                gameThemes.Add(songInfo);
                                break;
                            }

                        case SongType.Favourite:
                            {
                                favouriteThemes.Add(songInfo);
                                gameThemes.Add(songInfo);
                                gameThemes.Add(songInfo);
                                break;
                            }
                    }
                }
            }
        }

        // With no favourites this is 0, so PlayGameTheme never enters the favourites branch and
        // never takes a modulo by zero.
        numIniFavouriteSongs = Mathf.Min(maxFavouriteInitialSongs, favouriteThemes.Count);

        // Set prime number
        int primeIndex = UnityEngine.Random.Range(0, RandomPrimeIndexers.Length);
        primeNumber = RandomPrimeIndexers[primeIndex];
        // Random.Range with ints excludes the upper bound, so the index stays within gameThemes.
        index = UnityEngine.Random.Range(0, gameThemes.Count);
    }

    public void PlayMenuTheme()
    {
        playState = MusicPlayState.MenuSong;
        PlayTheme(menuMusic);
    }

    public void PlayGameTheme()
    {
        MusicThemeInfo theme = null;

        // The first numIniFavouriteSongs calls play favourites, stepping from the current index.
        // The modulo keeps a leftover index from the larger list in range.
        if (numGameThemesPlayed < numIniFavouriteSongs)
        {
            playState = MusicPlayState.FirstGames;
            // Example: 5 favourites, prime 17 and index 0 give the order 2, 4, 1, 3, 0.
            index = (index + primeNumber) % favouriteThemes.Count;
            theme = favouriteThemes[index];
        }
        else
        {
            playState = MusicPlayState.NormalGame;

            // With nothing to play, current music is stopped and the play count is not advanced.
            if (gameThemes.Count == 0)
            {
                if (audioSource.isPlaying)
                    audioSource.Stop();
                return;
            }

            // The first call after the favourites picks a random start. Later calls step by the
            // prime.
            if (numGameThemesPlayed == numIniFavouriteSongs)
                index = UnityEngine.Random.Range(0, gameThemes.Count); // random start
            else
                index = (index + primeNumber) % gameThemes.Count;

            theme = gameThemes[index];
        }

        numGameThemesPlayed++;

        PlayTheme(theme);
    }

    public void PlayTheme(MusicThemeInfo theme)
    {
        // Stopped before the clip is swapped so the new settings apply to a fresh start.
        if (audioSource.isPlaying)
            audioSource.Stop();

        currTheme = theme;

        audioSource.clip = theme.clip;
        audioSource.loop = true;
        audioSource.outputAudioMixerGroup = theme.outputMixerGroup;
        audioSource.volume = volume * theme.volume;
        audioSource.reverbZoneMix = theme.soundReverbZoneMix;
        audioSource.spatialBlend = theme.spatialBlend;

        audioSource.Play();
    }

    public void UpdateUserPrefs(MusicUserInfo userInfo)
    {
        for (int i = 0; i < userInfo.Playlists.Length; ++i)
        {
            MusicUserInfo.SavedPlaylistInfo playlistInfo = userInfo.Playlists[i];

            // Saved playlists are matched by nonLocName. A saved playlist without a match is
            // ignored, and existing playlists without a saved entry keep their settings.
            PlayingList playListToChange = Array.Find(playingLists, x => x.nonLocName == playlistInfo.name);
            if (playListToChange != null)
                UpdatePlaylist(playListToChange, playlistInfo);
        }

        // Rebuilding also picks a new random step and starting index.
        PrepareThemes();
    }

    private void UpdatePlaylist(PlayingList playlist, MusicUserInfo.SavedPlaylistInfo info)
    {
        if (playlist.nonLocName != info.name)
            return;

        playlist.enabled = info.enabled;

        foreach (MusicUserInfo.SongInfo songInfo in info.songs)
        {
            // Songs are matched by comparing the hash of their title with the saved hash. Songs
            // with no match keep their current type.
            MusicThemeInfo songToChange = playlist.songs.Find(x => x.title.GetHashCode() == songInfo.titleHash);
            if (songToChange != null)
                songToChange.type = songInfo.type;
        }
    }
}
