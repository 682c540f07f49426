// Stand-in for the Unity engine's ParticleSystem: counts live particles by their lifetimes and draws nothing (plain .NET replacement; not the engine).
using System.Collections.Generic;

namespace UnityEngine {
	/// <summary>
	/// Keeps only each emitted particle's death time and counts those still alive; the other
	/// Particle and EmitParams fields go unused.
	/// </summary>
	public class ParticleSystem : Component {
		public struct Particle {
			public Vector3 position, velocity;
			public float lifetime, startLifetime, startSize, rotation, angularVelocity;
			public uint randomSeed;
			public Color32 startColor;
		}
		public struct EmitParams {
			public Vector3 position, velocity, rotation3D;
			public float startSize, startLifetime;
			public Color32 startColor;
			public void ResetAxisOfRotation() { }
		}

		const float defaultLifetime = 5f;
		readonly List<float> deaths = new List<float>();
		bool playing = true;

		public int particleCount { get { deaths.RemoveAll(t => t <= Time.time); return deaths.Count; } }
		public bool isPlaying { get { return playing; } }
		public void Play() { playing = true; }
		public void Stop() { playing = false; }
		public void Clear() { deaths.Clear(); }
		public void Emit(int count) { for (int i = 0; i < count; i++) deaths.Add(Time.time + defaultLifetime); }
		public void Emit(Particle particle) { deaths.Add(Time.time + particle.lifetime); }
		public void Emit(EmitParams emitParams, int count) {
			for (int i = 0; i < count; i++) deaths.Add(Time.time + (emitParams.startLifetime > 0f ? emitParams.startLifetime : defaultLifetime));
		}
	}
}
