/// <summary>
/// The menu screens MenuStateController opens; MAINMENU is the state of a new node.
/// </summary>
public enum MenuState {
    MAINMENU,
    SINGLE,
    MULTI,
    GARAGE,
    UPGRADE,
    PAINT,
    OPTIONS,
    TIME_TRIAL,
    SINGLE_RACE,
    SINGLE_RACE_OPTIONS,
    RACE_SETTINGS,
    PROFILE,
    TOP_PLAYERS,
    LEADERBOARDS,
    TRACK_SELECT,
    JOIN_CREATE,
    CREATE_ROOM,
    SHOP,
    DAILY_CHALLENGE,
    GRAND_PRIX,
    CUP_MENU,
    MATCHMAKING,
    CUSTOMRACE_LOBBY
}
