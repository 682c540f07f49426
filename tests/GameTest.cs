using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

// Each test starts as a fresh start of the player would: no objects, its own save folder.
public abstract class GameTest : IDisposable
{
	protected GameTest() {
		Engine.Reset();
		Engine.realTime = false;
		Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
	}

	public virtual void Dispose() {
		Engine.Reset();
	}

	// Runs at least one frame, then frames until done, giving the backend stand-in and the online code's real-time retries
	// and timeouts wall-clock time.
	protected static bool Wait(Func<bool> done, double seconds = 20) {
		var clock = Stopwatch.StartNew();
		do {
			Engine.Frame();
			System.Threading.Thread.Sleep(2);
		} while (!done() && clock.Elapsed.TotalSeconds < seconds);
		return done();
	}
}
