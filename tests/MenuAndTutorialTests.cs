/*
 * Drives a whole Game through text commands (click, drag, tap, wait, type) and checks its printed
 * lines against anchored regexes. The first test switches modes, freezes and resumes play with
 * pause, and returns to the menu. The second walks the tutorial from the first throw to the winner
 * text. The third checks that drags too short to count leave the marble where it is and give no
 * flock throw. Each test ends by asserting that no exception was logged.
 */
using Xunit;

public class MenuAndTutorialTests
{
    [Fact]
    public void ModeButtonsLoadALevelWithThatModesRoot_PauseStopsTheClock_MenuButtonGoesBack()
    {
        using var game = new Game();
        game.Send("click Local");
        game.Expect("^Mode changed to: PlayingLocally$");
        game.Expect("^LoadingBar: 0.9$");
        // The test accepts any of the three levels, so it holds whichever one the local mode
        // loads.
        game.Expect(@"^Scene: (3\. Market|4\. House|5\. Alley)$");
        game.Expect("^Message: Turn of Player 1$");
        // The drag sets a marble moving before the pause, so the snapshots that follow can show
        // whether time passes.
        game.Send("drag Marble(Clone) 0 -200", "click PauseButton");
        game.Expect("^PausedText: Paused$");
        var paused = game.Look();
        game.Send("wait 1");
        // Look returns the marbles' names, tags and positions, so an equal snapshot after a second
        // means nothing moved while paused.
        Assert.Equal(paused, game.Look());
        game.Send("click Resume", "wait 1");
        // After Resume the same one-second wait must change the snapshot, which proves the pause
        // and not a stopped marble kept it still.
        Assert.NotEqual(paused, game.Look());
        game.Send("click PauseButton", "click MenuButton");
        game.Expect("^Scene: Main Menu$");
        game.Send("click Bot");
        game.Expect("^Mode changed to: PlayingWithBots$");
        game.Expect(@"^Scene: ");
        // In bot mode either side may open, so both turn messages are accepted.
        game.Expect("^Message: (Your Turn|BOT's Turn)$");
        game.AssertNoException();
    }

    [Fact]
    public void TutorialFromThrowToWinnerPopup()
    {
        using var game = new Game();
        game.Send("click Tutorial");
        game.Expect("^Message: Drag the Marble$");
        // A 450-unit pull carries the marble over the border, which gives a negative distance and
        // brings the first prompt back.
        game.Send("drag Marble(Clone) 0 -450");
        game.Expect("^Message: Try again | Don't cross the Border$");
        game.Expect(@"^Distance: -\d");
        game.Expect("^Message: Drag the Marble$");
        game.Send("drag Marble(Clone) 0 -200");
        game.Expect(@"^Message: Nice!");
        game.Send("wait 4", "click Size4");
        game.Expect("^Message: Aim For The Hole$");
        game.Send("wait 1", "drag Marble(Clone) 0 -260");
        game.Expect("^TutorialScore: x 1$");
        game.Expect("^Message: Hover finger over any marble to assign a Target$");
        game.Send("wait 1", "tap Marble(Clone)");
        game.Expect("^Message: Try hitting the Target$");
        // This throw is aimed well wide of the target so that the miss message comes first.
        game.Send("drag PracticeMarble 300 -100");
        game.Expect("^Message: Try again! Aim for the marked Target$");
        var marbles = game.Look();
        var target = marbles.Single(m => m.tag == "Target");
        var practice = marbles.Single(m => m.name == "PracticeMarble");
        // The world x and z of both marbles are read from Look, and Aim.Drag turns them into a
        // drag from the practice marble toward the target.
        game.Send(Aim.Drag("PracticeMarble", practice.x, practice.z, target.x, target.z));
        // The pipes are escaped because an unescaped pipe in a regex means alternation.
        game.Expect(@"^Message: It's a HIT! \|  \| Tutorial Complete$");
        game.Expect("^WinnerText: You are ready to play!$");
        game.AssertNoException();
    }

    [Fact]
    public void ADragShorterThanTheMinimumLaunchesNeitherTheMarbleNorTheFlock()
    {
        using var game = new Game();
        game.Send("click Tutorial");
        game.Expect("^Message: Drag the Marble$");
        // A 200-unit sideways and 20-unit back pull is too short: the release prompt appears, then
        // the first prompt returns with no throw.
        game.Send("drag Marble(Clone) 200 -20", "wait 1");
        game.Expect("^Message: Release to Throw");
        game.Expect("^Message: Drag the Marble$");
        // The single marble must still sit at its start point (0, 0.6, 8), so the short drag moved
        // nothing.
        Assert.Equal((0f, 0.6f, 8f), game.Look().Select(m => (m.x, m.y, m.z)).Single());
        game.Send("drag Marble(Clone) 0 -200");
        game.Expect(@"^Message: Nice!");
        game.Send("wait 4", "click Size4");
        game.Expect("^Message: Aim For The Hole$");
        // The same short-drag rule is checked in the flock stage, with a shallow pull followed by
        // two seconds of play.
        game.Send("wait 1", "drag Marble(Clone) -100 -25", "wait 2");
        game.Look();
        // Look is called first so its output is in Output. The target prompt only follows a real
        // flock throw, so its absence shows that the flock stayed put.
        Assert.DoesNotContain("Hover finger", game.Output);
        game.Send("drag Marble(Clone) 0 -260");
        game.Expect("^Message: Hover finger over any marble to assign a Target$");
        game.AssertNoException();
    }
}
