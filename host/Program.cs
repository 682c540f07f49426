// The start: plays the engine's part for the game (first scene, persistent managers, frame loop) and nothing more.
using System;
using System.Globalization;
using UnityEngine;

public static class Program {
	// Arguments, all optional: seconds to run (0 = until the game quits), backend URL or port, data directory.
	public static void Main(string[] args) {
		float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 0f;
		string url = GameSetup.DefaultBackendUrl;
		if (args.Length > 1) url = int.TryParse(args[1], out int port) ? "http://127.0.0.1:" + port : args[1];
		if (args.Length > 2) Application.persistentDataPath = args[2];

		bool stop = false;
		Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop = true; };

		Engine.realTime = true;
		Application.LoadLevel("mainmenu");
		GameSetup.Build(url);
		while (!Application.quitRequested && !stop && (seconds <= 0 || Time.unscaledTime < seconds)) Engine.Frame();
		if (!Application.quitRequested) Application.Quit();
	}
}
