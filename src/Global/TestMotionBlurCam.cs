using UnityEngine;

public class TestMotionBlurCam : MonoBehaviour
{
    public float speed = 10f;
    public float maxDistance = 20f;

    Vector3 iniPos;
    float dist;
    // Start is called before the first frame update
    void Start()
    {
        iniPos = transform.position;
    }

    // Update is called once per frame
    void Update()
    {
        float dt = Time.deltaTime * speed;
        transform.position += dt * transform.forward;
        dist += dt;
        // On reaching maxDistance, the camera snaps back to its start. Any overshoot is discarded.
        if (dist >= maxDistance)
        {
            dist = 0;
            transform.position = iniPos;
        }

        // Blocks the main thread 10 ms every frame, which keeps the frame rate below 100 fps and
        // enlarges deltaTime.
        System.Threading.Thread.Sleep(10);
    }
}
