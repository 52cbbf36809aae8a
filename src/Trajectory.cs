/*
 * Draws a projectile path from RequiredTransform along Direction under world gravity into a
 * LineRenderer. The path ends where it first meets geometry in hitMask. Update rebuilds the points
 * each frame while the line is enabled and has an origin. HitDetection finds the end point, and
 * CalculateLineArray spaces the points in time to reach it.
 */
using Photon.Pun;
using UnityEngine;
using Physics = UnityEngine.Physics;
using Object = UnityEngine.Object;
using RaycastHit = UnityEngine.RaycastHit;


public class Trajectory : MonoBehaviourPun
{
    public LineRenderer Path;
    public int Resolution;

    public Transform RequiredTransform;

    public Vector3 Direction;

    private Vector3[] lineArray;

    private Vector3[] CalculateLineArray
    {
        get
        {
            lineArray = new Vector3[Resolution + 1];

            // The time step is the time needed to cover the z distance to the hit point, split
            // into Resolution parts, so the last point lands on the hit point. A Direction.z of 0
            // is replaced by 0.1 in the field itself. The numerator is evaluated first, so
            // HitDetection still sees the old value.
            var velocity = (HitDetection.z - RequiredTransform.position.z) /
                (Direction.z = (Direction.z == 0) ? 0.1f : Direction.z) / Resolution;

            for (int i = 0; i < lineArray.Length; i++)
            {
                float t = velocity * i;
                lineArray[i] = CalculateLinePoints(t);
            }

            return lineArray;
        }
    }

    private float gravity;

    Vector3 HitDetection
    {
        get
        {
            // The standard time-to-fall formula. For example, with Direction.y 0, height 2 and
            // gravity 9.81, this gives about 0.64.
            var totalTime = (Direction.y + Mathf.Sqrt(Direction.y * Direction.y + 2 * gravity * (RequiredTransform.position.y)))
             / gravity;
            var time = totalTime / Resolution;
            // Casts a line between successive path samples and returns the first hit on hitMask.
            // With no hit, it falls back to the landing point at totalTime.
            for (int i = 0; i < Resolution + 1; i++)
            {
                float t = time * i;
                float tt = time * (i + 1);
                RaycastHit hit;
                if (Physics.Linecast(CalculateLinePoints(t), CalculateLinePoints(tt), out hit, hitMask))
                {
                    return hit.point;
                }
            }
            return CalculateLinePoints(totalTime);
        }
    }

    Vector3 CalculateLinePoints(float t)
    {
        return new Vector3(
        RequiredTransform.position.x + Direction.x * t,
        RequiredTransform.position.y + Direction.y * t - gravity * Mathf.Pow(t, 2) / 2,
        RequiredTransform.position.z + Direction.z * t);
    }

    [SerializeField] private LayerMask hitMask;

    void Awake()
    {
        if (!Path) { Path = GetComponent<LineRenderer>(); }
    }

    // Start is called before the first frame update
    void Start()
    {
        // The line's point count matches the Resolution + 1 points the array holds.
        Path.positionCount = Resolution + 1;

        gravity = Mathf.Abs(Physics.gravity.y);
    }

    // Update is called once per frame
    void Update()
    {
        if (Path.enabled)
        {
            if (RequiredTransform)
            {
                Path.SetPositions(CalculateLineArray);
            }
            else
            {
                return;
            }
        }
    }
}
