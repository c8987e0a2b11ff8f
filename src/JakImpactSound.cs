using UnityEngine;

namespace Jak3Guns
{
    // Picks one of its clips at random in Start, with a random volume and pitch
    // from their ranges, and plays it.
    [RequireComponent(typeof(AudioSource))]
    public class JakImpactSound : MonoBehaviour
    {
        public AudioClip[] Clips;
        public Vector2 VolumeRange = new Vector2(0.5f, 0.5f);
        public Vector2 PitchRange = new Vector2(1f, 1f);

        private void Start()
        {
            // With no clips, the source is left as it is and does not play.
            if (Clips == null || Clips.Length == 0) return;
            AudioSource src = GetComponent<AudioSource>();
            src.clip = Clips[Random.Range(0, Clips.Length)];
            // Equal ends give a fixed value; the defaults give volume 0.5 and pitch 1.
            src.volume = Random.Range(VolumeRange.x, VolumeRange.y);
            src.pitch = Random.Range(PitchRange.x, PitchRange.y);
            src.Play();
        }
    }
}
