/*
 * Plays a sound effect through the SFXManager found by ObjectTracker whenever this object
 * collides, using the car crash event when the other collider sits under a Car and the
 * other-collision event otherwise. Both play methods share one throttle: timer accumulates frame
 * time in Update, lastPlayTime records when a sound last played, and any request within
 * minTimeToPlayAgain of it is dropped.
 */
using Shared;
using Shared.Audio;
using Shared.Vehicle;
using UnityEngine;

// ---------------------------------------------------------------------------------------------------
public class CustomCrashAudio : MonoBehaviour
{
    public float minTimeToPlayAgain = 0.1f;
    public string carCollisionSFX = "DefaultCarCrash";
    public string otherCollisionSFX = "";

    private float timer = 0.0f;
    private float lastPlayTime = 0.0f;

    // -----------------------------------------------------------------------------------------------
    private void Update()
    {
        timer += Time.deltaTime;
    }

    // -----------------------------------------------------------------------------------------------
    private void OnCollisionEnter(Collision collision)
    {
        Car car = collision.collider.GetComponentInParent<Car>();
        if (car != null)
        {
            PlayCarCollisionSound();
            return;
        }

        PlayOtherCollisionSound();
    }

    // -----------------------------------------------------------------------------------------------
    public void PlayCarCollisionSound()
    {
        // Both clocks start at zero, so with the default 0.1 a hit at timer 0.05 is skipped
        // because 0.05 < 0 + 0.1.
        if (timer < lastPlayTime + minTimeToPlayAgain)
            return;

        lastPlayTime = timer;

        SFXManager sfx = ObjectTracker.GetObject<SFXManager>();

        if (sfx != null)
            sfx.TriggerSFXEvent(carCollisionSFX, transform);
    }

    // -----------------------------------------------------------------------------------------------
    public void PlayOtherCollisionSound()
    {
        if (timer < lastPlayTime + minTimeToPlayAgain)
            return;

        lastPlayTime = timer;

        // An empty otherCollisionSFX falls back to the car crash event, so one name can serve both
        // cases.
        string sfxName = otherCollisionSFX;
        if (string.IsNullOrEmpty(sfxName))
            sfxName = carCollisionSFX;

        SFXManager sfx = ObjectTracker.GetObject<SFXManager>();

        if (sfx != null)
            sfx.TriggerSFXEvent(sfxName, transform);
    }
}
