using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Shared;
using Shared.Menus;
using Vehicle;

namespace Boot
{
    // What the screen holds, as text: the active scene, the language of the texts, the race (its state, each car's
    // place, lap, speed, gear, position and heading), then every active object that
    // shows something (its path, its text, the alpha of its colour, a slider's value, a toggle's state, the clip an
    // audio source plays) and every active menu screen
    // with its focused widget, in the loaded scenes and among the objects kept with DontDestroyOnLoad.
    public static class Show
    {
        public static void Print(TextWriter output)
        {
            output.WriteLine("scene " + SceneManager.GetActiveScene().name);
            if (LocalizationManager.Instance != null)
            {
                output.WriteLine("language " + LocalizationManager.Instance.Language + ", options " + GameSetupInfo.Instance.UserInfo.optionsInfo.Language);
            }
            PrintRace(output);
            PrintToys(output);
            PrintRender(output);
            for (int i = 0; i <= SceneManager.sceneCount; i++)
            {
                Scene scene = i < SceneManager.sceneCount ? SceneManager.GetSceneAt(i) : UnityPlayer.DontDestroyOnLoadScene;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    Print(output, root.transform, root.name);
                }
            }
            output.Flush();
        }

        // The race in the track scene: its state and clock, then each car's place, lap, speed, gear, position,
        // heading, health and state, a destruction's dummy cars, and the cameras
        static void PrintRace(TextWriter output)
        {
            RaceManager race = ObjectTracker.GetObject<RaceManager>();
            if (race == null || !race.Initialized)
            {
                return;
            }

            output.WriteLine(string.Format(CultureInfo.InvariantCulture, "race {0}, {1}, time {2:0.00}, {3} laps{4}", race.RaceType, race.CurrState, race.RaceTime, race.NumLaps,
                Time.timeScale != 1.0f ? string.Format(CultureInfo.InvariantCulture, ", time scale {0:0.00}", Time.timeScale) : ""));
            foreach (RaceCar car in race.Cars)
            {
                LogicPlayer player = car.Player;
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  car {0} {1} ({2}): place {3}, lap {4}, {5:0} km/h, gear {6}, at ({9:0.0}, {10:0.0}) heading {11:0}, health {13:0}{12}{14}{7}{8}",
                    player.PlayerIndex, GameSetupInfo.Instance.players[player.PlayerIndex].name, car.InputType,
                    race.GetCurrentRacePosition(player) + 1, player.CurrLap, car.RB.velocity.magnitude * 3.6f, car.gearbox.CurrentGear,
                    player.InWrongDirection ? ", wrong way" : "", player.FinishedRace ? ", finished" : "",
                    car.transform.position.x, car.transform.position.z, car.transform.eulerAngles.y, car.IsDrifting ? ", drifting" : "",
                    car.DestructionController.Health,
                    PartsOff(car) + (car.InCrash ? ", crashed (" + car.CrashAnimCtrl.AnimType + ")" : "") +
                    (player.InPostRespawnInvulnerability ? ", invulnerable" : "") + (player.Eliminated ? ", eliminated" : "") +
                    (player.BoostState != LogicPlayer.BoostType.NotBoosting ? ", boost " + player.BoostState : "") +
                    (car.MustStickToGround ? ", stuck to ground" : "") + (car.NumWheelsInGrass > 0 ? ", " + car.NumWheelsInGrass + " wheels in grass" : "") +
                    (player.CurrPowerUp != PowerUpType.Invalid ? ", holds " + player.CurrPowerUp : "") +
                    (car.DestructionController.Shield != null ? ", shield" : "") + (car.InFlippingAnim ? ", flipping" : "")));
                PrintLooks(output, car);
            }

            // The dummy cars of a destruction event
            if (race.DummyCarMgr != null)
            {
                foreach (RaceCar dummy in race.DummyCarMgr.ActiveCars)
                {
                    output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  dummy car at ({0:0.0}, {1:0.0}), health {2:0}{3}",
                        dummy.transform.position.x, dummy.transform.position.z, dummy.GetComponent<RaceCarDestruction>().Health, dummy.InCrash ? ", crashed" : ""));
                }
            }

            // Online: each remote player's connection, readiness to start and lag (its pings' round trips)
            if (race.OnlineController != null)
            {
                foreach (Online.OnlinePlayerController remote in race.OnlineController.RemotePlayers)
                {
                    output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  online player {0} {1}: {2}{3}, lag {4:0} ms, tick {5}", remote.PlayerIndex,
                        remote.NetworkPlayer.Name, remote.PlayerConnected ? "connected" : "disconnected", remote.ReadyToStartRace ? ", ready" : "",
                        remote.AvgLag * 1000.0f, race.OnlineController.TicksSinceGameStart));
                }
            }

            // Each active camera: the car its racing camera follows and its part of the screen
            foreach (Camera camera in race.CamMgr.ActiveCameras)
            {
                RacingCamera racingCamera = camera.GetComponent<RacingCamera>();
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  camera {0} on car {1}: rect {2}",
                    camera.name, racingCamera != null && racingCamera.target != null ? racingCamera.target.Player.PlayerIndex.ToString() : "-", camera.rect));
            }
        }

        // What a player sees and hears of a car: its body's material (the paintjob's, or the invulnerability's...), its loudest engine sound, its drift smoke and sparks, the coat
        // effect it shows, its exhaust flames, the count of its materials fed the last frame's reflections, its steering wheel's turn and the rumble of its pad
        static void PrintLooks(TextWriter output, RaceCar car)
        {
            RaceCarVisuals visuals = car.GetComponent<RaceCarVisuals>();
            VehicleEffectsController effects = car.GetComponentInChildren<VehicleEffectsController>(true);
            AudioSource[] engine = car.transform.Find("Engine Audio Sources").GetComponents<AudioSource>();
            AudioSource loudest = Array.Find(engine, source => source.volume == engine.Max(s => s.volume));
            RaceCarRumbling rumbling = car.GetComponent<RaceCarRumbling>();
            Render.LastFrameReflections reflections = car.GetComponent<Render.LastFrameReflections>();
            output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  looks car {0}: body {1}, engine \"{2}\" pitch {3:0.00} volume {4:0.00}{10}, drift smoke {5}, sparks {6}, coat {7}, exhaust {11}, reflections {12}, steering wheel {8:0}{9}",
                car.Player.PlayerIndex, visuals.visualsRoot.Find("Body").GetComponent<Renderer>().sharedMaterial.name, loudest.clip.name, loudest.pitch, loudest.volume,
                effects.normalDriftFX[0].isEmitting ? "on" : "off", effects.GetComponentInChildren<WheelDriftVFXController>(true).ChargingTier, effects.coatFX.CurrEffect,
                Mathf.Repeat(visuals.steeringWheel.localEulerAngles.y + 180.0f, 360.0f) - 180.0f,
                rumbling.enabled ? string.Format(CultureInfo.InvariantCulture, ", rumble {0:0.00}", typeof(RaceCarRumbling).GetField("currVibration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rumbling)) : "",
                loudest.isPlaying ? "" : " (paused)",
                Array.Exists(effects.exhaustEffects, fx => fx.gameObject.activeInHierarchy && fx.transform.localScale.x > 0.0f) ? "burning" : "off",
                reflections != null ? ((System.Collections.IList)typeof(Render.LastFrameReflections).GetField("reflectionMats", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(reflections)).Count : 0));
        }

        // The arena toys, with the state they keep for replays, the toy robot's lights, the props with their speed, the
        // power-ups out of their pools and the pick-up boxes by state
        static void PrintToys(TextWriter output)
        {
            foreach (PooledObject powerUp in UnityEngine.Object.FindObjectsOfType<PooledObject>())
            {
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  power-up {0} at ({1:0.0}, {2:0.0}, {3:0.0})",
                    powerUp.name, powerUp.transform.position.x, powerUp.transform.position.y, powerUp.transform.position.z));
            }
            PowerUpPickUp[] boxes = UnityEngine.Object.FindObjectsOfType<PowerUpPickUp>();
            foreach (PowerUpPickUp.State state in Enum.GetValues(typeof(PowerUpPickUp.State)))
            {
                int count = Array.FindAll(boxes, box => box.CurrState == state).Length;
                if (count > 0)
                {
                    output.WriteLine("  pick-up boxes " + state + ": " + count);
                }
            }
            foreach (BaseInteractiveElem toy in UnityEngine.Object.FindObjectsOfType<BaseInteractiveElem>())
            {
                BaseInteractiveElemState state = toy.GetState();
                string fields = "";
                foreach (FieldInfo field in state.GetType().GetFields())
                {
                    if (field.DeclaringType != typeof(BaseInteractiveElemState))
                    {
                        fields += string.Format(CultureInfo.InvariantCulture, " {0} {1:0.##}", field.Name, field.GetValue(state));
                    }
                }
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  toy {0} at ({1:0.0}, {2:0.0}){3}:{4}",
                    toy.GetType().Name, toy.transform.position.x, toy.transform.position.z, state.active ? "" : ", off", fields));
            }
            foreach (ToyRobotLightsController robot in UnityEngine.Object.FindObjectsOfType<ToyRobotLightsController>())
            {
                output.WriteLine("  toy robot lights " + robot.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetTexture("_EmissionMap").name);
            }
            foreach (DynamicObj prop in UnityEngine.Object.FindObjectsOfType<DynamicObj>())
            {
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  prop {0} at ({1:0.0}, {2:0.0}, {3:0.0}), {4:0.0} m/s{5}",
                    prop.name, prop.RB.position.x, prop.RB.position.y, prop.RB.position.z, prop.RB.velocity.magnitude, prop.Grabbed ? ", grabbed" : ""));
            }
        }

        // What the rendering helpers make of the screen: each racing camera's post-process (its saturation, on or off),
        // fade, highlighted object and the motion blur; the sky's time and sun; the start-line sign; the slot machine;
        // the scrolling screen, the flags, the glass, the scenery culled; the menu camera and the cars' name plaques
        static void PrintRender(TextWriter output)
        {
            FieldInfo fadeState = typeof(BaseFadableBehaviour).GetField("fadeState", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (RacingCamera camera in UnityEngine.Object.FindObjectsOfType<RacingCamera>())
            {
                Transform volume = camera.transform.Find(CameraPostProController.PostProVolumeName);
                ColorAdjustments adjustments = volume != null ? (ColorAdjustments)volume.GetComponent<Volume>().profile.components[0] : null;
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  render camera {0}: saturation {1:0}, post-pro {2}, fade {3}, highlight {4}, motion blur {5:0.00}",
                    camera.name, adjustments != null && adjustments.active ? adjustments.saturation.value : 0.0f, camera.GetComponent<Volume>().enabled ? "on" : "off",
                    fadeState.GetValue(camera.FadeController), camera.HighlightController.SelectedObj != null ? camera.HighlightController.SelectedObj.name : "-",
                    FinalCompositionManager.Instance.MotionBlurIntensity));
            }
            ProceduralSky sky = UnityEngine.Object.FindObjectOfType<ProceduralSky>();
            CasinoStartLineLightsController sign = UnityEngine.Object.FindObjectOfType<CasinoStartLineLightsController>();
            SlotMachineVisualController slots = UnityEngine.Object.FindObjectOfType<SlotMachineVisualController>();
            if (sky != null)
            {
                Material letters = sign.lights[0].sharedMaterial;
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  render sky {0:00}:{1:00}, sun {2:0.00}; sign letters {3:0.00}, border {4:0}, neon {5:0.00}; slot machine light {6}, slots {7:0.00} {8:0.00} {9:0.00}",
                    sky.hour, sky.minute, sky.sunLight.intensity, letters.GetFloat("_LettersIllum"), letters.GetFloat("_BorderIllum"), sign.neonTubes.sharedMaterial.GetFloat("_NeonTubesProp"),
                    slots.slotMachineLight.color, slots.SlotMats[0].GetFloat("_SlotOffset"), slots.SlotMats[1].GetFloat("_SlotOffset"), slots.SlotMats[2].GetFloat("_SlotOffset")));
                VisibilityZone zone = UnityEngine.Object.FindObjectOfType<VisibilityZone>();
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  render screen offset {0:0.00}, flags frame {1:0.00}, glass centre {2}, road spectrum {3}, scenery hidden {4}",
                    UnityEngine.Object.FindObjectOfType<UVCrawler>().GetComponent<Renderer>().sharedMaterial.GetTextureOffset("_MainTex").x,
                    UnityEngine.Object.FindObjectOfType<PerVertexAnimController>().GetComponent<Renderer>().sharedMaterial.GetFloat("_AnimTime"),
                    GameObject.Find("Glass").GetComponent<Renderer>().sharedMaterial.GetVector("_ProjectionCenter"),
                    GameObject.Find("Road Mesh").GetComponent<Renderer>().sharedMaterial.GetTexture("_SpectrumMap")?.name ?? "-", zone.culledObjs.FindAll(r => !r.enabled).Count));
            }
            MenuBackground background = UnityEngine.Object.FindObjectOfType<MenuBackground>();
            if (background != null)
            {
                string plaque = (string)typeof(CarBaseNameGenerator).GetField("plaqueName", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(background.singleRaceCarNames[0]);
                output.WriteLine(string.Format(CultureInfo.InvariantCulture, "  render menu camera at {0}, plaque {1}", background.menuCamera.transform.position, plaque.Length > 0 ? plaque : "-"));
                foreach (RaceCarVisuals car in UnityEngine.Object.FindObjectsOfType<RaceCarVisuals>())
                {
                    PaintjobPart decal = car.GetComponentInChildren<PaintjobPart>();
                    output.WriteLine("  showroom car " + car.name + ": body " + car.visualsRoot.Find("Body").GetComponent<Renderer>().material.name + (decal != null ? ", " + decal.name : ""));
                }
            }
        }

        // The car's parts that came off
        static string PartsOff(RaceCar car)
        {
            string[] off = Array.ConvertAll(Array.FindAll(car.DestructionController.Parts, part => part.IsDestroyed), part => part.name);
            return off.Length > 0 ? ", parts off " + string.Join(" ", off) : "";
        }

        static void Print(TextWriter output, Transform t, string path)
        {
            if (!t.gameObject.activeInHierarchy)
            {
                return;
            }

            foreach (MonoBehaviour comp in t.GetComponents<MonoBehaviour>())
            {
                if (comp.enabled && IsScreen(comp.GetType()))
                {
                    // The focused widget of the screen, if any
                    GameObject[] widgets = (GameObject[])comp.GetType().GetField("iterativeWidgets").GetValue(comp);
                    int focused = (int)comp.GetType().GetProperty("FocusedWidget").GetValue(comp);
                    string focus = focused >= 0 && focused < widgets.Length ? ", focus " + widgets[focused].name : "";
                    output.WriteLine("  screen " + comp.GetType().Name + focus);
                }
            }

            string line = null;
            TMP_Text label = t.GetComponent<TMP_Text>();
            TextMesh textMesh = t.GetComponent<TextMesh>();
            Graphic graphic = t.GetComponent<Graphic>();
            Slider slider = t.GetComponent<Slider>();
            Toggle toggle = t.GetComponent<Toggle>();
            if (label != null && label.text.Length == 0)
            {
                // An empty label shows nothing
                graphic = null;
            }
            else if (label != null)
            {
                line = "\"" + label.text + "\"";
            }
            else if (textMesh != null)
            {
                line = "\"" + textMesh.text + "\"";
            }
            else if (graphic != null)
            {
                // An image shows its picture (a blank placeholder named after what it stands for)
                UnityEngine.Object picture = graphic is Image image ? image.sprite : graphic is RawImage raw ? raw.texture : null;
                line = graphic.GetType().Name + (picture != null && picture.name.Length > 0 ? " \"" + picture.name + "\"" : "");
            }
            if (graphic != null)
            {
                line += " alpha " + graphic.color.a.ToString("0.00", CultureInfo.InvariantCulture);
            }
            if (slider != null)
            {
                line = (line == null ? "" : line + " ") + "slider " + slider.value.ToString("0.00", CultureInfo.InvariantCulture);
            }
            AudioSource audio = t.GetComponent<AudioSource>();
            if (audio != null && audio.isPlaying && audio.clip != null)
            {
                line = (line == null ? "" : line + " ") + "playing \"" + audio.clip.name + "\"";
            }
            if (toggle != null)
            {
                line = (line == null ? "" : line + " ") + (toggle.isOn ? "toggle on" : "toggle off");
            }
            if (line != null)
            {
                output.WriteLine("  " + path + "  " + line);
            }

            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                Print(output, child, path + "/" + child.name);
            }
        }

        static bool IsScreen(Type type)
        {
            for (; type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(BaseScreen<>))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
