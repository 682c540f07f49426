using System;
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
}
