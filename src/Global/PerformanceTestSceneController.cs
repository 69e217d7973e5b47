/*
 * Spawns a grid of one prefab under root for performance testing and rebuilds it whenever the
 * gamepad changes its size or the chosen prefab. Start builds the first grid at iniRows × iniCols.
 * Update polls input and calls GenerateInstances only when the row count, column count or prefab
 * index has changed. Each build first destroys the previous grid, which is kept in objects.
 */
using System;
using UnityEngine;
using UnityEngine.Assertions;

using TMPro;

using Shared.Inputs;
using Shared.ResultsScene;

public class PerformanceTestSceneController : MonoBehaviour
{
    public TextMeshProUGUI sceneLabel = null;
    public Transform root = null;
    public GameObject[] prefabs = null;

    public int iniRows = 10;
    public int iniCols = 10;

    public float separation = 2.0f;

    private GamepadInputs inputs = new GamepadInputs();

    // Private
    private int numRows;
    private int numCols;
    private int prefabIndex;

    private GameObject[] objects = null;

    private void Start()
    {
        numRows = iniRows;
        numCols = iniCols;
        prefabIndex = 0;

        if((prefabs == null) || (prefabs.Length == 0))
        {
            return;
        }

        GenerateInstances(prefabs[0]);
    }

    private void Update()
    {
        int prevRows = numRows;
        int prevCols = numCols;
        // Values from before input are compared at the end, so a rebuild happens only on frames
        // where something actually changed.
        int prevIndex = prefabIndex;

        inputs.Update(InputType.RAW);

        if((prefabs == null) || (prefabs.Length == 0))
        {
            return;
        }

        bool upRows = inputs.IsButtonJustReleased(GamepadButtonType.DPAD_UP);
        bool downRows = inputs.IsButtonJustReleased(GamepadButtonType.DPAD_DOWN);
        bool rightCols = inputs.IsButtonJustReleased(GamepadButtonType.DPAD_RIGHT);
        bool leftCols = inputs.IsButtonJustReleased(GamepadButtonType.DPAD_LEFT);

        bool next = inputs.aJustReleased;

        // If up and down are both released in the same frame, only up applies; right likewise wins
        // over left for columns.
        if(upRows)
        {
            ++numRows;
        }
        else if(downRows)
        {
            numRows = Mathf.Max(numRows - 1, 1);
        }

        if(rightCols)
        {
            ++numCols;
        }
        else if(leftCols)
        {
            numCols = Mathf.Max(numCols - 1, 1);
        }

        if(next)
        {
            // Wraps around, e.g. with 3 prefabs the index runs 0, 1, 2, 0.
            prefabIndex = (prefabIndex + 1) % prefabs.Length;
        }

        if((numRows != prevRows) || (numCols != prevCols) || (prefabIndex != prevIndex))
        {
            GenerateInstances(prefabs[prefabIndex]);
        }
    }

    public void GenerateInstances(GameObject prefab)
    {
        // Unity's Destroy acts at the end of the frame, so the old grid still exists while the new
        // one is spawned in this call.
        DestroyCurrentObjects();

        // Rows run along X and columns along Z, starting at minus half the span; with 10 rows and
        // separation 2, X takes -10, -8, ..., 8.
        float firstRow = -0.5f * numRows * separation;
        float firstCol = -0.5f * numCols * separation;

        objects = new GameObject[numRows * numCols];

        for(int r = 0; r < numRows; r++)
        {
            float currPosX = firstRow + r * separation;
            for(int c = 0; c < numCols; c++)
            {
                float currPosZ = firstCol + c * separation;
                Vector3 spawnPos = new Vector3(currPosX, 0, currPosZ);
                GameObject go = Instantiate(prefab);
                go.transform.parent = root;
                go.transform.position = spawnPos;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);

                // Row-major order: with 10 columns, row 2 column 3 is stored at index 23.
                int idx = r * numCols + c;
                objects[idx] = go;
            } 
        }

        string resultString = string.Format(
            "Prefab: [{0}]\n{1} x {2} objects instantiated",
            prefab.name, numRows, numCols
        );

        Logger.Log(resultString);

        if (sceneLabel != null)
        {
            sceneLabel.text = resultString;
        }

        // Force garbage collector
        GC.Collect();
    }

    private void DestroyCurrentObjects()
    {
        if((objects == null) || (objects.Length == 0))
        {
            return;
        }

        for(int i = 0; i < objects.Length; ++i)
        {
            Destroy(objects[i]);
        }

        objects = null;
    }
}
