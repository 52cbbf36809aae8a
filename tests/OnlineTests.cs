/*
 * Starts GameServer.dll as a child process for each test and connects one or two Game clients to
 * it. Meet brings two clients into one room through a join delegate, either SearchBoth or a friend
 * code, and waits until both show the same level and opposite turns. ToPlayerOnesPractice plays
 * the challenge, the flock throw and the target pick, then returns Player One's practice marble
 * screen point for a final Aim.Drag. The tests cover the menu with and without a server, a full
 * match, scoring while the master is paused, a tie on an empty flock, joining by code and the
 * trimming of typed codes. Clients and server are disposed through using blocks, which kills the
 * server process.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The game server stand-in on a free loopback port, for one test.</summary>
sealed class Server : IDisposable
{
    /// <summary>
    /// The server gets the argument 0, and its real port is read back from its first output line.
    /// </summary>
    readonly Process process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "GameServer.dll")}\" 0")
        { RedirectStandardOutput = true, UseShellExecute = false });
    public readonly string Address;
    /// <summary>
    /// Only the first stdout line is read. For "Listening on 5055" the address is "localhost:5055".
    /// If the line does not match, the captured group is empty and the address ends at the colon.
    /// </summary>
    public Server() => Address = "localhost:" + Regex.Match(process.StandardOutput.ReadLine() ?? "", @"Listening on (\d+)").Groups[1].Value;
    /// <summary>
    /// Kill(true) ends the whole process tree. Exceptions are swallowed, so the explicit Dispose in
    /// the first test followed by its using-block Dispose cannot fail the test.
    /// </summary>
    public void Dispose() { try { process.Kill(true); } catch (Exception) { } }
}

public class OnlineTests
{
    /// <summary>Two players on the server: the first to press the button is the room's master, Player One.</summary>
    static (Game one, Game two) Meet(string address, Action<Game, Game> join)
    {
        var one = new Game(server: address);
        // Only the second client gets a seed.
        var two = new Game(server: address, seed: 8);
        one.Expect("^Connected To Master.$");
        two.Expect("^Connected To Master.$");
        // The delegate alone decides how the two clients end up in one room.
        join(one, two);
        // The level name from Player One, such as "3. Market", is escaped and must then appear
        // verbatim on Player Two, so both load the same level.
        var level = one.Expect(@"^Scene: (\d\. \w+)$").Groups[1].Value;
        two.Expect($"^Scene: {Regex.Escape(level)}$");
        one.Expect("^Message: Your Turn$");
        two.Expect("^Message: Opponent's Turn$");
        return (one, two);
    }

    /// <summary>Both press Online, one after the other: the first makes the room, the second is matched into it.</summary>
    static void SearchBoth(Game first, Game second)
    {
        first.Send("click Online");
        // Player One's room must exist before the second click, which keeps the room-maker and the
        // master the same client.
        first.Expect("^Joined a Room of 1 players.$");
        second.Send("click Online");
    }

    /// <summary>
    /// The challenge (Player One rests short of the line, Player Two crosses it and loses), Size4, Player One's flock
    /// drag and the score it gives, Player Two's tap on a target; the practice marble's screen point.
    /// </summary>
    static string ToPlayerOnesPractice(Game one, Game two, string flockDrag, string score)
    {
        // Player One's 200-unit pull stops short, and both clients print the same positive
        // distance.
        one.Send("drag Default(Clone) 0 -200");
        foreach (var g in new[] { one, two }) g.Expect(@"^Distance: 0\.\d\d$");
        // Player Two's 300-unit pull crosses the line, giving a negative distance and the
        // challenge to Player One.
        two.Send("await Your Turn", "drag Default(Clone) 0 -300");
        foreach (var g in new[] { one, two }) { g.Expect(@"^Distance: -\d"); g.Expect("^Message: Player One Wins Challenge$"); }
        one.Send("wait 1", "click Size4");
        one.Expect("^Message: Your Turn$");
        // The caller picks the flock pull and the score regex, so the tests can aim for a given
        // number of pockets.
        one.Send("wait 1", "drag Default(Clone) " + flockDrag);
        foreach (var g in new[] { one, two }) g.Expect(score);
        // Player Two marks a target by tapping a marble, after which the turn returns to Player
        // One.
        two.Send("await Your Turn", "wait 1", "tap Default(Clone)");
        one.Expect("^Message: Your Turn$");
        one.Send("wait 1", "look");
        // Look lists the marbles, and the one at world (0.00, 0.60, -5.00) is the practice marble.
        // Its pixel point is returned as "x,y"; for "on screen (540, 1200)" the result is
        // "540,1200".
        var at = one.Expect(@"^Marble \S+ at \(0\.00, 0\.60, -5\.00\) on screen \((\d+), (\d+)\)");
        return $"{at.Groups[1]},{at.Groups[2]}";
    }

    [Fact]
    public void MenuWithoutServerShowsThePopupAndKeepsOnlineOff_WithServerConnects_LostServerMakesSearchAskForTheConnection()
    {
        using (var offline = new Game())
        {
            // With no server given, the client fails to connect. Clicking Online and Friends then
            // starts nothing: no marbles appear and the mode never changes.
            offline.Expect(@"^PopupText: Disconnected: \| ExceptionOnConnect$");
            offline.Send("click Online", "click Friends", "wait 0.5", "look");
            offline.Expect("^Marbles: 0$");
            Assert.DoesNotContain("Mode changed to: Playing", offline.Output);
        }
        using var server = new Server();
        using var game = new Game(server: server.Address);
        game.Expect("^Connected To Master.$");
        game.Send("click Online");
        game.Expect("^Mode changed to: PlayingOnline$");
        game.Expect("^Joined a Room of 1 players.$");
        // Killing the server during a search brings up a disconnect popup. A new search after
        // cancelling asks the player to check the connection.
        server.Dispose();
        game.Expect(@"^PopupText: Disconnected: \| ");
        game.Send("click CancelSearch", "click Online");
        game.Expect(@"^PopupText: Please check your \| Internet Connection.$");
        game.AssertNoException();
    }

    [Fact]
    public void OnlineMatchFromTheOnlineButtonToTheWinnersBoardOnBoth_TheMenuThenLeavesTheRoomWithoutUndoingTheResult()
    {
        using var server = new Server();
        var (one, two) = Meet(server.Address, SearchBoth);
        using (one) using (two)
        {
            // The rounds: Player One throws the flock, Player Two picks the target, Player One hits it.
            var practice = ToPlayerOnesPractice(one, two, "0 -260", @"^ScoreP1: x [1-4]$");
            var target = one.Look().Single(m => m.tag == "Target");
            // The start point (0, -5) is the practice marble's world x and z from the look line,
            // and the drag aims from there at the target.
            one.Send(Aim.Drag(practice, 0, -5, target.x, target.z));
            foreach (var g in new[] { one, two }) { g.Expect("^Message: It's a HIT!$"); g.Expect("^NameWinner: Player One$"); }
            one.Send("click BoardMenu");
            one.Expect("^Scene: Main Menu$");
            one.Expect("^You left the Room.$");
            // Player One has left the room, yet Player Two keeps running and shows no
            // disconnection status.
            two.Send("wait 1", "look");
            two.Expect("^Marbles:");
            Assert.DoesNotContain("StatusDisconnected", two.Output);
            one.AssertNoException();
            two.AssertNoException();
        }
    }

    [Fact]
    public void OnlyTheMastersCopyOfAMarbleInThePocketCounts_OnceOnBoth()
    {
        using var server = new Server();
        var (one, two) = Meet(server.Address, SearchBoth);
        using (one) using (two)
        {
            one.Send("drag Default(Clone) 0 -300");
            two.Expect("^Message: Player Two Wins Challenge$");
            two.Send("wait 1", "click Size4");
            two.Expect("^Message: Your Turn$");
            // The master's clock stands still, so only the other player's copy of the flock reaches the pocket.
            one.Send("wait 1", "click PauseButton");
            one.Expect("^PausedText: Paused$");
            two.Send("drag Default(Clone) 0 -260", "wait 3", "look");
            two.Expect("^Marbles:");
            Assert.DoesNotContain("ScoreP2: 1 x", two.Output);
            one.Send("click Resume", "wait 3");
            // A Size4 flock has four marbles, so the marbles missing from the master's view after
            // resuming are the pocketed ones. For example, 3 left means 1 pocketed, and both
            // clients' last score line must read "1 x".
            int pocketed = 4 - one.Look().Count;
            Assert.True(pocketed > 0);
            foreach (var g in new[] { one, two })
                Assert.Equal($"{pocketed} x", Regex.Matches(g.Output, @"ScoreP2: (.*)").Last().Groups[1].Value);
            one.AssertNoException();
            two.AssertNoException();
        }
    }

    /// <summary>Player One pockets two and misses; Player Two pockets the two left: the last pocket counts before the empty flock decides.</summary>
    [Fact]
    public void AnEmptyFlockWithEqualPocketsGoesToPlayerTwo()
    {
        using var server = new Server();
        var (one, two) = Meet(server.Address, SearchBoth);
        using (one) using (two)
        {
            // A 250-unit pull is expected to pocket two, and the practice shot is then dragged
            // wide so that it misses.
            one.Send($"drag {ToPlayerOnesPractice(one, two, "0 -250", "^ScoreP1: x 2$")} 300 -100");
            two.Expect("^Message: Missed!$");
            two.Send("await Your Turn", "wait 1", "drag Default(Clone) 0 -260");
            // Each player has two pockets when the flock runs out, and the winner is Player Two.
            foreach (var g in new[] { one, two }) { g.Expect("^ScoreP2: 2 x$"); g.Expect("^NameWinner: Player Two$"); }
            one.AssertNoException();
            two.AssertNoException();
        }
    }

    [Fact]
    public void FriendTypesTheShownCodeAndJoins_TheOneWhoStaysWinsWhenTheOtherQuits()
    {
        using var server = new Server();
        string code = null;
        var (one, two) = Meet(server.Address, (a, b) =>
        {
            a.Send("click Friends");
            // The shown code is five capital letters and is captured so the friend can type it.
            code = a.Expect("^RoomCode: ([A-Z]{5})$").Groups[1].Value;
            a.Send("click Create");
            a.Expect($"^Room ID: {code} created.$");
            // The code is typed with a digit in front, a dot behind and in lower case. The next
            // test shows that such ends are trimmed and the code is upper-cased, so "4abcde."
            // joins room ABCDE.
            b.Send("click Friends", $"type CodeInput 4{code.ToLower()}.", "click Join");
            b.Expect("^Joined a Room of 2 players.$");
        });
        using (one)
        {
            // Disposing Player Two's client is what makes Player One win by the opponent leaving.
            two.Dispose();
            one.Expect("^NameWinner: Player One$");
            one.Expect("^StatusDisconnected: Opponent Disconnected$");
            one.AssertNoException();
        }
    }

    [Fact]
    public void JoinWaitsForFiveCharactersAfterTrimmingDigitsAndSymbolsAtTheEnds_AWrongCodeCannotJoin()
    {
        using var server = new Server();
        using var game = new Game(server: server.Address);
        game.Expect("^Connected To Master.$");
        // "1abcd" trims to four characters and "abcdef" is six, so neither click joins. Look then
        // shows no marbles, and no join-failure popup has appeared.
        game.Send("click Friends", "type CodeInput 1abcd", "click Join", "type CodeInput abcdef", "click Join", "wait 0.5", "look");
        game.Expect("^Marbles: 0$");
        Assert.DoesNotContain("Could not join", game.Output);
        // Only the ends are trimmed: "@ab1cd;" becomes AB1CD with its inner digit kept. The server
        // has no such room, so the join fails with an error popup.
        game.Send("type CodeInput @ab1cd;", "click Join");
        game.Expect("^RoomCode: AB1CD$");
        game.Expect(@"^PopupText: Could not join Room: \| 32758:Game does not exist$");
        game.AssertNoException();
    }
}
