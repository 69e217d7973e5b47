/*
 * Moves rotTransform round an ellipse in the local XZ plane every rotationTime seconds. It tilts
 * by bendAngle toward a horizontal direction offset by bendDirExtraAngle from the orbit angle,
 * while spinning at spinAngSpeed about the tilted axis. Each Update wraps the timer, advances the
 * spin angle, places the transform, builds the tilted up axis and a spun forward direction, and
 * applies both with LookAt. Only the timer is saved, so a restore matches position and tilt but
 * not spin phase. Deactivation only disables child HazardColliders; Update keeps moving the top.
 */
using Shared.Maths;
using UnityEngine;

[System.Serializable]
public class SpinningTopState : BaseInteractiveElemState
{
    /// <summary>
    /// Holds the orbit time in seconds, copied straight from the timer.
    /// </summary>
    public float timer;                                 //current angle position
}

public class SpinningTop : BaseInteractiveElem
{
    public float iniTime = 0f;                          //time for initial pos
	public Vector2 ellipseRadii = new Vector2(16f, 4f); //ellipse to make the bend rotation
	public float rotationTime = 10f;                    //bend time for 360 degrees turn
    public float bendDirExtraAngle = 90f;               //extra angle for bend direction
	public float bendAngle = 15f;                       //this is the angle it will rotate to itself
    public float spinAngSpeed = 1440f;                  //angular speed when spinning
    public Transform rotTransform = null;               //transform to rotate and repos

    private float timer = 0f;                           //current timer
    private bool isDeactivated = false;                 //is deactivated?
    private float spinAngle = 0f;                       //current angle for spin

    public override InteractiveElemType Type => InteractiveElemType.SpinningTop;

    protected override void Start()
    {
        base.Start();
        timer = iniTime;
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;

        timer += deltaTime;
        // Wraps by one period; with rotationTime 10, a timer of 10.3 becomes 0.3.
        if (timer > rotationTime)
            timer -= rotationTime;

        spinAngle += Mathf.Deg2Rad * spinAngSpeed * deltaTime;
        // The modulo keeps the spin within one turn so the float does not grow without bound.
        spinAngle = spinAngle % (2 * Mathf.PI);

        //update rotation position
        float rotParam = (timer / rotationTime) * 2f * Mathf.PI;

        float sinVal = Mathf.Sin(rotParam);
        // A timer of 2.5 out of 10 gives rotParam π/2, so x = 0 and z = ellipseRadii.y (4 by
        // default).
        float x = Mathf.Cos(rotParam) * ellipseRadii.x;
        float z = sinVal * ellipseRadii.y;
        Vector3 relPos = new Vector3(x, 0f, z);

        rotTransform.localPosition = relPos;

        //calculate bend angles
        float ortoParam = rotParam + Mathf.Deg2Rad * bendDirExtraAngle;
        float sinOrto = Mathf.Sin(ortoParam);
        float cosOrto = Mathf.Cos(ortoParam);

        // Horizontal direction for the tilt; with the default extra 90° and rotParam 0 it is
        // (-1,0,0), pointing from (16,0,0) toward the ellipse center.
        Vector3 bendAxis = new Vector3(-sinOrto, 0f, cosOrto);
        bendAxis.Normalize();

        float bendSin = Mathf.Sin(Mathf.Deg2Rad * bendAngle);
        float bendCos = Mathf.Cos(Mathf.Deg2Rad * bendAngle);

        // Blends that direction with up; at 15° it is about 0.26 horizontal and 0.97 up, an axis
        // tilted 15° from vertical.
        bendAxis = bendSin * bendAxis + new Vector3(0f, bendCos, 0f);
        bendAxis.Normalize();

        Vector3 bendWorldDir = transform.TransformDirection(bendAxis);

        float spinSin = Mathf.Sin(spinAngle);
        float spinCos = Mathf.Cos(spinAngle);

        //calculate look direction with bend and spin applied
        Vector3 lookDir = new Vector3(spinSin, 0f, spinCos);
        // lookDir is passed by ref, so the helper can change it relative to bendAxis before it is
        // used below.
        MathUtils.CalculateOrthoNormalAxiiUpTentativeFwd(bendAxis, ref lookDir, out Vector3 _);
        Vector3 lookWorldDir = transform.TransformDirection(lookDir);

        // The forward direction carries the spin and the up direction carries the tilt.
        rotTransform.LookAt(rotTransform.position + lookWorldDir, bendWorldDir);
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(1f, 1f, 0f);

        Vector3 lastPos = new Vector3(ellipseRadii.x, 0f, 0f);
        lastPos = transform.TransformPoint(lastPos);
        // Draws the orbit as 20 straight segments, starting and ending at angle 0.
        for (int i = 0; i < 20; i++)
        {
            float angle = 2f * Mathf.PI * (i + 1) / 20f;

            float x = Mathf.Cos(angle) * ellipseRadii.x;
            float z = Mathf.Sin(angle) * ellipseRadii.y;

            Vector3 targetPos = new Vector3(x, 0f, z);

            targetPos = transform.TransformPoint(targetPos);

            Gizmos.DrawLine(lastPos, targetPos);
            lastPos = targetPos;
        }
    }

    public override void DeactivateElement()
    {
        isDeactivated = true;

        HazardCollider[] hazColliders = GetComponentsInChildren<HazardCollider>(true);

        foreach (HazardCollider haz in hazColliders)
        {
            haz.enabled = false;
        }
    }

    public override void ResetToInitialState()
    {
        timer = iniTime;
        // The spin is zeroed here, but ApplyState leaves it unchanged.
        spinAngle = 0f;
    }

    public override BaseInteractiveElemState GetState()
    {
        return new SpinningTopState
        {
            type = Type,
            id = ID,
            active = !isDeactivated,
            timer = timer,
        };
    }

    public override void ApplyState(BaseInteractiveElemState elemState)
    {
        SpinningTopState state = elemState as SpinningTopState;
        timer = state.timer;
    }
}
