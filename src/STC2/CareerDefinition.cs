/*
 * Holds career-mode tuning data in a scene component: the cups, the textures that mark cup results
 * on the cup gizmo, and AI skill settings. A single instance survives scene loads; Create finds it
 * on demand, or Start claims it. Init prepares every cup's event array once. The first-place event
 * rewards and cup completion rewards can be written to a seven-column CSV file and read back from
 * it.
 */
using System;
using System.IO;
using System.Text;
using Random = UnityEngine.Random;
using UnityEngine;
using Shared;
using Steamworks;
using Shared.Menus;

namespace STC2
{
    public class CareerDefinition : MonoBehaviour
    {
        /// <summary>
        /// Twelve slots by default. Init, the export and the import each walk the whole array, and
        /// the import expects one CSV row per slot in this order.
        /// </summary>
        [Header("Cups")]
        public CupDefinition[] cups = new CupDefinition[12];

        // The cup gizmo object can have a number of faces: cup face, gold outline, silver outline...
        // We need to overlay a texture on the base of each one of these faces, depending on what position the player got in the cup
        public GizmoFaceTextures steelTextures = new GizmoFaceTextures();
        public GizmoFaceTextures bronzeTextures = new GizmoFaceTextures();
        public GizmoFaceTextures silverTextures = new GizmoFaceTextures();
        public GizmoFaceTextures goldTextures = new GizmoFaceTextures();

        [Header("Cup Gizmo Info")]
        public Texture2D cupGizmoOverlayTex;

        public Texture2D[] eventTypeIcons;
        public Texture2D[] eventTypeIconsUpsideDown;
        public Vector2 eventTypePos = new Vector2(0.5f, 0.3f);

        [Header("AI")]
        public float maxAISkillVariation = 0.3f;

        /// <summary>
        /// Four entries, one per event, as in NumEventsPerCup; the per-position table below has
        /// eight, one per contestant, as in NumContestantsPerCup.
        /// </summary>
        public float[] aiSkillOffsetPerCupEvent = new float[] { -0.05f, -0.015f, 0.03f, 0.075f };

        // Difference in skill level based on position
        public float[] aiSkillVariationPerPos = new float[]
        {
            0.075f,
            0.0f,
            -0.025f,
            -0.05f,
            -0.075f,
            -0.1f,
            -0.125f,
            -0.15f
        };

        public int destructionAITargetSkill0 = 3;
        public int destructionAITargetSkill1 = 10;

        private static CareerDefinition instance;

        public static CareerDefinition Instance
        {
            get
            {
                return instance;
            }
        }

        public const string MoneyRewardsCSVPath = "StreamingAssets/CareerDefRewards.csv";
        public const int NumEventsPerCup = 4;
        public const int NumContestantsPerCup = 8;

        /// <summary>
        /// If no instance is registered, looks for the component in the loaded scenes and returns
        /// null when there is none. Init returns immediately on a second call, so running it here
        /// and again in Start repeats nothing.
        /// </summary>
        public static CareerDefinition Create()
        {
            if (instance == null)
            {
                instance = FindObjectOfType<CareerDefinition>();
                if (instance != null)
                {
                    instance.Init();
                }
            }

            return instance;
        }

        private bool initialized;

        public bool Initialized
        {
            get
            {
                return initialized;
            }
        }

        /// <summary>
        /// A second instance destroys its own GameObject so only the first stays registered, and
        /// the survivor is kept across scene loads.
        /// </summary>
        private void Start()
        {
            if ((instance != null) && (instance != this))
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
            Init();
        }

        /// <summary>
        /// The initialized flag makes each cup's Init run once; until then, every
        /// CupDefinition.Events is null.
        /// </summary>
        public void Init()
        {
            if (initialized)
            {
                return;
            }

            // Initialize each one of our cups
            for (int i = 0; i < cups.Length; ++i)
            {
                cups[i].Init();
            }

            initialized = true;
        }

        /// <summary>
        /// Creates or overwrites the file with one row per cup: index, unlocalized name, the four
        /// events' first-place rewards and the cup completion reward. Errors are logged and
        /// swallowed, and the stream is closed in every case.
        /// </summary>
        public void ExportRewardsToCSV(string path)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(path, FileMode.Create, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs);

                // CUP INDEX,CUP NAME,REWARD 1,REWARD 2, REWARD 3, REWARD 4, FINISH REWARD
                string line = GetRewardsCSVHeader();
                sw.WriteLine(line);

                // Add an entry for each cup
                for (int i = 0; i < cups.Length; ++i)
                {
                    CupDefinition cup = cups[i];
                    line = string.Format("{0},{1},{2},{3},{4},{5},{6}",
                        i,
                        cup.nonLocName,
                        cup.event1.firstPosMoneyReward, cup.event2.firstPosMoneyReward, cup.event3.firstPosMoneyReward, cup.event4.firstPosMoneyReward,
                        cup.moneyAwarded
                    );
                    sw.WriteLine(line);
                }

                sw.Flush();
            }
            catch (System.Exception e)
            {
                Debug.LogWarningFormat("Error exporting cup money rewards to [{0}]: {1}", path, e.ToString());
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Produces seven columns: Cup Index, Cup Name, Reward Event 1 to 4, and Finish Cup Reward.
        /// </summary>
        private string GetRewardsCSVHeader()
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append("Cup Index,Cup Name,");

            for(int i = 0; i < NumEventsPerCup; ++i)
            {
                sb.Append(string.Format("Reward Event {0},", i + 1));
            }

            sb.Append("Finish Cup Reward");
            return sb.ToString();
        }

        /// <summary>
        /// Rows are matched to cups by position; the index and name columns are not read. A row
        /// with fewer than seven fields is skipped, and a field that fails to parse leaves that
        /// reward unchanged. If the rows run out, ReadLine returns null and Split throws, so a
        /// warning is logged while earlier cups keep their new values.
        /// </summary>
        public void ImportRewardsFromCSV(string path)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                StreamReader sr = new StreamReader(fs);

                // Skip the header
                sr.ReadLine();

                // Read one line per cup
                for (int i = 0; i < cups.Length; ++i)
                {
                    CupDefinition cup = cups[i];
                    string line = sr.ReadLine();
                    string[] sp = line.Split(',');
                    if (sp.Length < 7)
                    {
                        // Each line needs the index, the name, one reward per event
                        // and the finish cup reward
                        Logger.LogWarningFormat("Unable to get all the cup rewards from line [{0}]", line);
                        continue;
                    }

                    // Try to parse an int from each one of the entries and set it 
                    // on the appropriate cup event
                    int aux;
                    if (int.TryParse(sp[2], out aux))
                    {
                        cup.event1.firstPosMoneyReward = aux;
                    }

                    if (int.TryParse(sp[3], out aux))
                    {
                        cup.event2.firstPosMoneyReward = aux;
                    }

                    if (int.TryParse(sp[4], out aux))
                    {
                        cup.event3.firstPosMoneyReward = aux;
                    }

                    if (int.TryParse(sp[5], out aux))
                    {
                        cup.event4.firstPosMoneyReward = aux;
                    }

                    if (int.TryParse(sp[6], out aux))
                    {
                        cup.moneyAwarded = aux;
                    }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarningFormat("Error importing cup money rewards from [{0}]: {1}", path, e.ToString());
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Holds one overlay texture and one material for a single result tier; the career
        /// definition keeps a set each for steel, bronze, silver and gold.
        /// </summary>
        [Serializable]
        public class GizmoFaceTextures
        {
            public Texture2D albedoOverlay;
            public Material defaultMat;
        }
    }
}
