/*
 * Updates only the listed main machines each frame and turns every other
 * SlotMachineVisualController below this object into a mirror of one of them. Mirrors receive a
 * main machine's material instances, assigned in rotation, and lose their controller, so they show
 * the same animation without running their own.
 */
using System.Collections.Generic;
using UnityEngine;

public class SlotMachineVisualManager : MonoBehaviour
{
    public class SlotMachineMats
    {
        public Material machineMat;
        public Material glassMat;
        public Material prizesMat;
        public Material slot0Mat;
        public Material slot1Mat;
        public Material slot2Mat;
    }

    public List<SlotMachineVisualController> mainMachines;

    bool initialized = false;
    SlotMachineVisualController[] allMachines;
    SlotMachineMats[] mainMaterials;

    void Start()
    {
        Init();
    }

    void Update()
    {
        float dt = Time.deltaTime;
        foreach (SlotMachineVisualController main in mainMachines)
        {
            main.DoUpdate(dt);
        }
    }

    private void Init()
    {
        if (initialized)
        {
            return;
        }

        allMachines = GetComponentsInChildren<SlotMachineVisualController>(true);
        if (mainMachines.Count > 0)
        {
            mainMaterials = new SlotMachineMats[mainMachines.Count];
            for (int i = 0; i < mainMachines.Count; i++)
            {
                // GetMachineMats forces the main machine's Init, so its materials exist however
                // Start calls are ordered.
                mainMaterials[i] = GetMachineMats(mainMachines[i]);
            }

            int copyCounter = 0;
            for (int i = 0; i < allMachines.Length; i++)
            {
                SlotMachineVisualController machine = allMachines[i];
                if (mainMachines.IndexOf(machine) < 0)
                {
                    // Rotation example: with two main machines, five copies get materials from
                    // mains 0, 1, 0, 1, 0.
                    MakeCopyOfMainMachine(machine, mainMaterials[copyCounter]);
                    copyCounter = (copyCounter + 1) % mainMaterials.Length;
                }
            }
        }

        initialized = true;
    }

    private SlotMachineMats GetMachineMats(SlotMachineVisualController machine)
    {
        if (!machine.Initialized)
        {
            machine.Init();
        }

        // Reads three slot materials, so each main machine needs at least three slot renderers.
        return new SlotMachineMats
        {
            machineMat = machine.MachineMat,
            glassMat = machine.BgMat,
            prizesMat = machine.PrizesMat,
            slot0Mat = machine.SlotMats[0],
            slot1Mat = machine.SlotMats[1],
            slot2Mat = machine.SlotMats[2],
        };
    }

    private void MakeCopyOfMainMachine(SlotMachineVisualController machine, SlotMachineMats mats)
    {
        // A disabled behaviour receives no Start call, so the controller's own Init does not run
        // before Destroy removes it later in the frame.
        machine.enabled = false;

        machine.slotMachineRenderer.material = mats.machineMat;
        machine.backgroundRenderer.material = mats.glassMat;
        machine.prizesZoneRenderer.material = mats.prizesMat;
        machine.slotRenderers[0].material = mats.slot0Mat;
        machine.slotRenderers[1].material = mats.slot1Mat;
        machine.slotRenderers[2].material = mats.slot2Mat;

        Destroy(machine);
    }
}
