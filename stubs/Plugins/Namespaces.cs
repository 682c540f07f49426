// Placeholders for namespaces that only `using` lines in src/ name (BayatGames, PlayFab and its ClientModels and Json); nothing in them is used.
namespace BayatGames { public static class BayatGamesPlaceholder { } }
namespace PlayFab { public static class PlayFabPlaceholder { } }
namespace PlayFab.ClientModels { public static class ClientModelsPlaceholder { } }
namespace PlayFab.Json { public static class JsonPlaceholder { } }
