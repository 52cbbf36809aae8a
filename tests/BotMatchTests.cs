using Xunit;

public class BotMatchTests
{
    [Fact]
    public void BotMatchFromTheMenuToTheBoard()
    {
        using var game = new Game(seed: 5);
        game.Send("click Bot");
        game.Expect("^Message: BOT's Turn$");
        var bot = float.Parse(game.Expect(@"^Distance: (\S+)$").Groups[1].Value);
        game.Expect("^Message: Your Turn$");
        game.Send("drag Marble(Clone) 0 -200");
        Assert.True(bot < float.Parse(game.Expect(@"^Distance: (\S+)$").Groups[1].Value));
        game.Expect("^Message: Size Selected: [468]$");
        game.Expect("^Message: BOT's Turn$");
        game.Expect("^ScoreP2: 1 x$");
        game.Expect("^Message: Your Turn \\| Assign a Target$");
        game.Send("wait 1", "tap Marble(Clone)");
        game.Expect("^Message: BOT's Turn \\| Trying to Hit the Target$");
        game.Expect("^Message: It's a HIT!$");
        game.Expect("^NameWinner: BOT$");
        game.Expect("^NameLoser: You$");
        game.AssertNoException();
    }

    /// <summary>The BOT's throw past the line gives the player the challenge, the size and the flock; pocketing it all wins on score.</summary>
    [Fact]
    public void BotPastTheLine_PlayerChoosesTheSizeAndThrowsTheFlock_AnEmptyFlockEndsTheMatch()
    {
        using var game = new Game(seed: 3);
        game.Send("click Bot", "await Your Turn", "drag Marble(Clone) 0 -200");
        game.Expect("^Message: BOT's Turn$");
        game.Expect(@"^Distance: -\d");
        game.Expect("^Message: You Win Challenge \\| Select a Flock Size!$");
        game.Send("click Size4");
        game.Expect("^Message: Size Selected: 4$");
        game.Expect("^Message: Your Turn$");
        game.Send("wait 0.5", "drag Marble(Clone) 20 -300");
        game.Expect("^ScoreP1: x 4$");
        game.Expect("^NameWinner: You$");
        game.Expect("^NameLoser: BOT$");
        game.Send("wait 2", "look");
        game.Expect("^Marbles:");
        Assert.DoesNotContain("Target", game.Output);
        game.AssertNoException();
    }

    /// <summary>
    /// A timeout gives the BOT the challenge and it picks the size itself; a timed-out assignment picks the target,
    /// and a later tap does not pick another and skip the BOT's try; its miss passes the next flock to the player.
    /// </summary>
    [Fact]
    public void TimeoutGivesTheBotTheChallengeAndTheSize_ATimedOutAssignmentTakesNoLaterTap_ItsMissPassesTheRound()
    {
        using var game = new Game(seed: 3);
        game.Send("click Bot");
        game.Expect("^Message: Your Turn$");
        game.Expect("^Message: Size Selected: [468]$", 20);
        game.Expect("^Message: BOT's Turn$");
        game.Expect("^Message: Your Turn \\| Assign a Target$");
        game.Send("await Trying to Hit", "tap Marble(Clone)");
        game.Expect("^Message: BOT's Turn \\| Trying to Hit the Target$", 20);
        Assert.Equal("Message: Missed!", game.Expect("^Message: .*$").Value);
        game.Expect("^Message: Your Turn$");
        Assert.DoesNotContain("You Win Challenge", game.Output);
        Assert.DoesNotContain("Distance:", game.Output);
        game.AssertNoException();
    }

    /// <summary>The player's strongest throw, still rolling when the BOT's pause ends, is the player's: past the line, the BOT wins the challenge.</summary>
    [Fact]
    public void PlayerThrowPastTheLine_GivesTheBotTheChallengeAndTheSize()
    {
        using var game = new Game(seed: 21);
        game.Send("click Bot", "await Your Turn", "drag Marble(Clone) 0 -450");
        game.Expect(@"^Distance: -\d");
        game.Expect("^Message: Size Selected: [468]$");
        game.Expect("^Message: BOT's Turn$");
        Assert.DoesNotContain("You Win Challenge", game.Output);
        game.AssertNoException();
    }
}
