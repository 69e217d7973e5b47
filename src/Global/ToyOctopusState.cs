/*
 * State snapshot adding an integer state, a timer and a tentacle index.
 */
using System;
using UnityEngine;

[Serializable]
public class ToyOctopusState : BaseInteractiveElemState
{
    public int state;
    public float timer;
    public int tentacleIndex;
}
