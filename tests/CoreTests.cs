/*
 * Drives the game's engine loop frame by frame to check two things: that an ActionHandler chain of
 * moves, a delay, a callback and a fade runs in order across frames, and that ByteConversions
 * round-trips each dictionary kind of the save layout. The assembly attribute stops test classes
 * from running in parallel, because they all share the static Engine and the game's singleton
 * instances.
 */
using System.Collections.Generic;
using UnityEngine;
using VallaNex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CoreTests : GameTest
{
	[Fact]
	public void ActionChainRunsInOrderOverFrames() {
		var go = new GameObject("mover");
		var handler = go.AddComponent<ActionHandler>();
		var log = new List<string>();
		// The chain's steps run one after another: a half-second move, then a quarter-second wait,
		// then the callback, which records the x it finds at that moment.
		handler.MoveTo(go, new Vector3(10, 0, 0), 0.5f).Delay(0.25f).Func(go, g => log.Add("func at " + g.transform.localPosition.x));
		// Ten frames land part-way through the move, so x is strictly between 0 and 10 and the
		// callback has not fired yet.
		Engine.Run(10);
		Assert.InRange(go.transform.localPosition.x, 0.1f, 9.9f);
		Assert.Empty(log);
		Engine.Run(60);
		Assert.Equal(new[] { "func at 10" }, log);
		// Once the chain has run to its end, the handler has no actions left queued.
		Assert.Equal(0, handler.GetCount());
		// A move queued behind another starts where that one leaves the object.
		handler.MoveTo(go, new Vector3(20, 0, 0), 0.25f).MoveTo(go, new Vector3(20, 5, 0), 0.25f);
		Engine.Run(20);
		Assert.Equal(20f, go.transform.localPosition.x, 3);
		Assert.InRange(go.transform.localPosition.y, 0.1f, 4.9f);
		// A sprite fades the tint it writes, from that tint's alpha, not from the sprite's own colour.
		var shadow = new GameObject("shadow").AddComponent<SpriteRenderer>();
		shadow.color = new Color(0, 0, 0, 0.35f);
		handler.FadeTo(shadow.gameObject, 0f, 1f);
		Engine.Frame();
		Assert.Equal(1f, shadow.material.color.a, 3);
	}

	[Fact]
	public void SaveLayoutRoundTripsEachKind() {
		var ints = new Dictionary<string, int> { { "coins", 1500 }, { "neg", -3 } };
		var floats = new Dictionary<string, float> { { "bestScoreLevel1", 61.25f } };
		var strings = new Dictionary<string, string> { { "name", "Åsa" } };
		var intLists = new Dictionary<string, List<int>> { { "parts", new List<int> { 1, 2, 3 } } };
		var floatLists = new Dictionary<string, List<float>> { { "laps", new List<float> { 20.5f, 19.75f } } };
		var stringLists = new Dictionary<string, List<string>> { { "cars", new List<string> { "1.Mini", "" } } };
		// bi is the read cursor that each call advances by reference, so it is set back to 0
		// before every decode of a fresh buffer.
		int bi = 0;
		// GetDictionary returns each key's raw value bytes; the typed reader then decodes one
		// entry from them.
		var ib = ByteConversions.GetDictionary(ByteConversions.GetBytes(ints), ref bi);
		bi = 0; Assert.Equal(-3, ByteConversions.ReadInt(ib["neg"], ref bi));
		bi = 0; var fb = ByteConversions.GetDictionary(ByteConversions.GetBytes(floats), ref bi);
		bi = 0; Assert.Equal(61.25f, ByteConversions.ReadFloat(fb["bestScoreLevel1"], ref bi));
		bi = 0; var sb = ByteConversions.GetDictionary(ByteConversions.GetBytes(strings), ref bi);
		// A non-ASCII name checks that the string bytes round-trip as UTF-8-safe text.
		bi = 0; Assert.Equal("Åsa", ByteConversions.ReadString(sb["name"], ref bi, sb["name"].Length));
		bi = 0; var il = ByteConversions.GetDictionary(ByteConversions.GetBytes(intLists), ref bi);
		bi = 0; Assert.Equal(new List<int> { 1, 2, 3 }, ByteConversions.GetIntListFromBytes(il["parts"], ref bi));
		bi = 0; var fl = ByteConversions.GetDictionary(ByteConversions.GetBytes(floatLists), ref bi);
		bi = 0; Assert.Equal(new List<float> { 20.5f, 19.75f }, ByteConversions.GetFloatListFromBytes(fl["laps"], ref bi));
		bi = 0; var sl = ByteConversions.GetDictionary(ByteConversions.GetBytes(stringLists), ref bi);
		// An empty string inside a list must survive as an entry of its own and not be dropped.
		bi = 0; Assert.Equal(new List<string> { "1.Mini", "" }, ByteConversions.GetStringListFromBytes(sl["cars"], ref bi));
		// Input too short for the list it starts makes the reader throw instead of returning a
		// partial list.
		bi = 0; Assert.Throws<System.ArgumentOutOfRangeException>(() => ByteConversions.GetIntListFromBytes(new byte[] { 5, 0, 0, 0, 1 }, ref bi));
	}
}
