using System.IO;
using System.Linq;
using Xunit;

public class ProfileTests
{
    static GameStatus Saved(string folder)
    {
        using (var stream = File.OpenRead(Path.Combine(folder, "gamestatus.dat")))
            return GameStatus.Parser.ParseFrom(stream);
    }

    [Fact]
    public void NewProfileIsSavedOnQuitAndLoadedOnTheNextStart()
    {
        string folder = TestGame.NewFolder();
        using (var game = new ExampleProcess("--mode Local --data " + folder))
        {
            game.Send("wait 0.5");
        }
        GameStatus first = Saved(folder);
        Assert.NotEmpty(first.PlayerId);
        Assert.Equal("New Player", first.PlayerName);
        Assert.Equal("jeep", first.OwnedVehicles.Single().Id);
        Assert.Equal(new[] { "Coins", "XP", "Rank", "Parts" }.OrderBy(x => x), first.Resources.Select(r => r.Id).OrderBy(x => x));
        Assert.NotEmpty(first.CurrentOffers);

        using (var game = new ExampleProcess("--mode Local --data " + folder))
        {
            game.Send("type MainMenu/Canvas/Content/PlayerNameInput Racer");
            game.Send("wait 0.5");
        }
        GameStatus second = Saved(folder);
        Assert.Equal(first.PlayerId, second.PlayerId);
        Assert.Equal("Racer", second.PlayerName);
        Assert.Equal(first.OwnedVehicles.Single().Seed, second.OwnedVehicles.Single().Seed);
        Assert.Equal(first.CurrentOffers.Select(o => o.Id), second.CurrentOffers.Select(o => o.Id));
    }
}
