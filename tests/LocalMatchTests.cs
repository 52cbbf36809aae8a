using Xunit;

public class LocalMatchTests
{
    /// <summary>Both players throw their challenge marble (Player 1 rests nearer the line and wins), then Size4.</summary>
    static readonly string[] ChallengeThenSize4 =
    {
        "click Local", "await Turn of Player 1", "drag Marble(Clone) 0 -200", "await Turn of Player 2", "drag Marble(Clone) 0 -150",
        "await Wins Challenge", "wait 1", "click Size4",
    };

    static void HitTheTarget(Game game)
    {
        var marbles = game.Look();
        var target = marbles.Single(m => m.tag == "Target");
        var practice = marbles.Single(m => m.y > 0.5f);
        game.Send(Aim.Drag("Marble(Clone)", practice.x, practice.z, target.x, target.z));
        game.Expect("^Message: It's a HIT!$");
    }

    [Fact]
    public void LocalMatchFromTheMenuToTheBoard()
    {
        using var game = new Game();
        game.Send(ChallengeThenSize4);
        game.Expect("^Message: Turn of Player 1$");
        game.Expect(@"^Distance: 0\.7\d$");
        game.Expect(@"^Distance: 1\.9\d$");
        game.Expect(@"^Message: Player 1 \| Wins Challenge$");
        game.Expect("^Message: Size Selected: 4$");
        // Player 1 lets the flock turn time out: the skip passes the throw to Player 2.
        game.Expect("^Message: Turn of Player 1$");
        game.Expect("^Message: Turn of Player 2$", 20);
        game.Send("wait 2", "drag Marble(Clone) 0 -260");
        game.Expect(@"^ScoreP2: [1-3] x$");
        game.Expect(@"^Message: Turn of Player 1 \| Assign a Target$");
        game.Send("tap Marble(Clone)");
        game.Expect(@"^Message: Turn of Player 2 \| Hit the Target$");
        HitTheTarget(game);
        game.Expect("^NameWinner: Player 2$");
        game.Expect("^NameLoser: Player 1$");
        game.Expect("^ScoreLoser: 0$");
        game.AssertNoException();
    }

    [Fact]
    public void ChallengeIsLostByCrossingTheLine_AndByLettingTheTurnTimeOut()
    {
        using var crossing = new Game();
        using var skipping = new Game();
        crossing.Send("click Local", "await Turn of Player 1", "drag Marble(Clone) 0 -300", "await Wins Challenge", "click Size4", "wait 2", "look");
        skipping.Send("click Local", "await Turn of Player 1", "drag Marble(Clone) 0 -200");
        // Player 1's -2.5 is the smaller total, but past the line it loses.
        crossing.Expect(@"^Distance: -\d");
        crossing.Expect(@"^Message: Player 2 \| Wins Challenge$");
        // A size chosen at once stops the challenge: its second, pending end does not come back over the rounds.
        crossing.Expect("^Message: Size Selected: 4$");
        crossing.Expect("^Marbles: ");
        Assert.DoesNotContain("Wins Challenge", crossing.Output.Split("Size Selected: 4")[1]);
        // Player 2 never throws: by totals alone its 0 would beat 0.72.
        skipping.Expect(@"^Distance: 0\.7\d$");
        skipping.Expect(@"^Message: Player 1 \| Wins Challenge$", 20);
        crossing.AssertNoException();
        skipping.AssertNoException();
    }

    [Fact]
    public void AHitWinsForTheFlocksOwner_AfterATimedOutAssignment_AnEmptyFlockWithEqualPocketsGoesToPlayer2()
    {
        using var hit = new Game();
        using var tie = new Game();
        hit.Send(ChallengeThenSize4);
        // Player 2 lets the assignment time out: a target is picked and the practice that follows stays.
        hit.Send("await Turn of Player 1", "wait 2", "drag Marble(Clone) 0 -140", "await Assign a Target", "await Hit the Target", "wait 2");
        tie.Send(ChallengeThenSize4);
        tie.Send("await Turn of Player 1", "wait 2", "drag Marble(Clone) 0 -250", "await Assign a Target", "tap Marble(Clone)",
            "await Hit the Target", "drag Marble(Clone) 300 -100", "await Missed", "await Turn of Player 2", "wait 2", "drag Marble(Clone) 0 -260");
        // Nothing pocketed (0 to 0, a tie by count), yet Player 1's hit wins.
        hit.Expect(@"^Message: Turn of Player 1 \| Hit the Target$");
        HitTheTarget(hit);
        hit.Expect("^NameWinner: Player 1$");
        hit.Expect("^ScoreWinner: 0$");
        // Player 1 pockets two, misses; Player 2 gets the two left as a flock and pockets both.
        tie.Expect("^ScoreP1: x 2$");
        tie.Expect("^Message: Missed!$");
        tie.Expect("^ScoreP2: 2 x$");
        tie.Expect("^NameWinner: Player 2$");
        tie.Expect("^NameLoser: Player 1$");
        tie.Expect("^ScoreWinner: 2$");
        tie.Expect("^ScoreLoser: 2$");
        // The match is over: no further turn behind the Board.
        tie.Send("wait 2", "look");
        tie.Expect("^Marbles: ");
        Assert.DoesNotContain("Message: Turn of", tie.Output.Split("ScoreLoser: 2")[1]);
        hit.AssertNoException();
        tie.AssertNoException();
    }
}
