/// <summary>
/// Game mode, contestant and player status values; first members are defaults.
/// </summary>
public enum GameMode {
    None,
    PlayingOnline,
    PlayingWithFriends,
    PlayingWithBots,
    PlayingLocally
}

public enum Contestant {
    TBD,
    One,
    Two
}

public enum PlayerStatus {
    Waiting,
    Playing
}
