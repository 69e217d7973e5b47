/*
 * Base for track elements that can be deactivated, reset, and saved into or restored from
 * serializable state objects, plus the base state fields. Start sets the ID from a hash, so
 * subclasses overriding Start must call base.Start.
 */
using UnityEngine;
using Vehicle;

[System.Serializable]
public class BaseInteractiveElemState
{
    public int id = -1;                                 //element ID
    public InteractiveElemType type;                    //type of element
    public bool active;                                 //is active?

    public virtual void CopyFrom(BaseInteractiveElemState other)
    {
        id = other.id;
        type = other.type;
        active = other.active;
    }
}

public abstract class BaseInteractiveElem : MonoBehaviour
{
    public abstract InteractiveElemType Type
    {
        get;
    }

    /// <summary>
    /// Stays -1 until Start runs.
    /// </summary>
    protected int id = -1;
    public virtual int ID => id;

    public abstract void DeactivateElement();
    public abstract void ResetToInitialState();

    public abstract BaseInteractiveElemState GetState();
    public abstract void ApplyState(BaseInteractiveElemState state);

    protected virtual void Start()
    {
        id = GetID();
    }

    /// <summary>
    /// By default cars on the element are ignored; DrivableRoulette overrides this.
    /// </summary>
    public virtual void HandleCarOnObject(RaceCar car, int numWheelsOnObj)
    { }

    protected virtual int GetID()
    {
        int hash = name.GetHashCode();
        int hashType = Type.GetHashCode();

        int hashPos = transform.position.GetHashCode();
        // XOR of the three hashes: the same name, type and position always give the same ID, and
        // two different elements can still share one.
        int combinedhash = hash ^ (hashType) ^ (hashPos);
        return combinedhash;
    }
}
