// Stand-in for the Google Play Games plug-in: the platform signs in nobody, so configuring and activating it change nothing; not the vendor's plug-in.
namespace GooglePlayGames.BasicApi {
	public class PlayGamesClientConfiguration {
		public class Builder {
			public Builder EnableSavedGames() { return this; }
			public PlayGamesClientConfiguration Build() { return new PlayGamesClientConfiguration(); }
		}
	}
}

namespace GooglePlayGames {
	public static class PlayGamesPlatform {
		public static bool DebugLogEnabled;
		public static void InitializeInstance(BasicApi.PlayGamesClientConfiguration configuration) { }
		public static void Activate() { }
	}
}
