/*
 * Places race start slots at hand-placed marker Transforms instead of a computed layout. Init
 * fills the inherited positions array with each marker's point dropped onto the Ground layer, in
 * this grid's local space. The world position and rotation queries read the markers directly and
 * are not snapped.
 */
using Game;
using UnityEngine;

public class DispersedStartGrid : StartGrid {
    [Header("Dispersed Positions")]
    public Transform[] startPositions;

    public override void Init(bool force)
    {       
        // Keeps the cached slots unless force is set, so repeated calls do no raycasts.
        if (positions != null && !force)
            return;

        // Always eight slots, read one-to-one from startPositions, so that array needs at least
        // eight markers.
        positions = new Vector3[8];        
        int mask = LayerMask.GetMask("Ground");
        for (int i = 0; i < positions.Length; i++)
        {            
            var p = startPositions[i].position;
            var pos = transform.InverseTransformPoint(p);

            //Move to ground
            RaycastHit outHit;
            // Casts straight down from HeightForRaycast above the marker for up to 30 units,
            // hitting only Ground colliders and ignoring triggers; on a miss the marker's own
            // point is kept.
            if (Physics.Raycast(p + new Vector3(0, HeightForRaycast, 0), new Vector3(0, -1.0f, 0), out outHit, 30, mask, QueryTriggerInteraction.Ignore))
            {
                p = outHit.point;
                pos = transform.InverseTransformPoint(p);
            }
            positions[i] = pos;
        }
    }

    public override Vector3 GetWorldPos(int i)
    {
        return startPositions[i].position;
    }

    public override Quaternion GetWorldRot(int i)
    {
        return startPositions[i].rotation;
    }

    protected override void DrawGizmoCarPosition(int index)
    {
        Vector3 pos = startPositions[index].position;
        var right = startPositions[index].right;
        var fwd = startPositions[index].forward;

        // Four points form a bracket across the front of the slot, running from 0.35 to 0.5 of
        // positionSize.y ahead of the marker and half of positionSize.x to each side.
        Vector3[] mark = new Vector3[] { pos - 0.5f * positionSize.x * right + 0.35f * positionSize.y * fwd,
                                         pos - 0.5f * positionSize.x * right + 0.5f * positionSize.y * fwd,
                                         pos + 0.5f * positionSize.x * right + 0.5f * positionSize.y * fwd,
                                         pos + 0.5f * positionSize.x * right + 0.35f * positionSize.y * fwd, };

        Gizmos.color = Color.white;
        Gizmos.DrawLine(mark[0], mark[1]);
        Gizmos.DrawLine(mark[1], mark[2]);
        Gizmos.DrawLine(mark[2], mark[3]);
    }
}
