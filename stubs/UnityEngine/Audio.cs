// Stand-in for the Unity engine's audio: AudioSource and AudioClip keep play state and levels; no sound is made (plain .NET replacement; not the engine).
namespace UnityEngine {
	public class AudioClip : Object {
		public float length { get; internal set; }
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) { return new AudioClip { name = name, length = (float)lengthSamples / frequency }; }
	}

	public class AudioSource : Behaviour {
		float level = 1f, started;
		bool playing;
		public AudioClip clip;
		public float pitch = 1f;
		public bool loop;
		public float volume { get { return level; } set { level = Mathf.Clamp01(value); } }
		// A clip plays for its length at the pitch's speed, or until stopped when looping.
		public bool isPlaying { get { return playing && clip != null && (loop || (Time.time - started) * Mathf.Abs(pitch) < clip.length); } }
		public void Play() { playing = true; started = Time.time; }
		public void Stop() { playing = false; }
		// One-shots mix over the source and leave its state alone.
		public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
	}
}
