using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Xunit;

// The tests read what the stand-in prints, so they may not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TraderWaypoints.Tests;

public class ModTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder, and
    /// Dispose deletes it with its contents.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly StringWriter output = new();
    ServerCoreAPI server = null!;
    ServerPlayer player = null!;

    public ModTests() => Console.SetOut(output);
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>Starts the mod as the game does: on the server, then on the client of one player at 0, 100, 0.</summary>
    void Start()
    {
        // A second call leaves the old server behind and reads the same folder, which stands in
        // for a restart; the new server has no spawners until Place is called again.
        server = new ServerCoreAPI(dir, "world");
        var serverMod = new TraderWaypointsModSystem();
        serverMod.Start(server);
        serverMod.StartServerSide(server);
        player = Join("P");
    }

    ServerPlayer Join(string name)
    {
        // The player's block position is 0, 100, 0, the centre that every distance check in these
        // tests is measured from.
        var joined = new ServerPlayer(name) { Entity = { Pos = { Y = 100 } } };
        server.Players.Add(joined);
        var client = new ClientCoreAPI(server, joined);
        var clientMod = new TraderWaypointsModSystem();
        clientMod.Start(client);
        clientMod.StartClientSide(client);
        return joined;
    }

    void Place(int x, int y, int z, params string[] codes) => server.PlaceSpawner(new BlockPos(x, y, z), codes);

    /// <summary>What was printed since the last call.</summary>
    string Printed()
    {
        string text = output.ToString();
        output.GetStringBuilder().Clear();
        return text;
    }

    /// <summary>
    /// Splitting on the marker gives one piece more than the number of matches, so two waypoint
    /// lines give three pieces, and the count is 2; reading through Printed also empties the
    /// buffer.
    /// </summary>
    int Waypoints() => Printed().Split("SendChatMessage: /waypoint addati").Length - 1;

    string Run(string line) => server.ExecuteCommand(player, line).StatusMessage;

    /// <summary>
    /// Reads the file straight from disk, so a test sees only what the mod has already stored.
    /// </summary>
    TraderWaypointsState Saved() =>
        JsonConvert.DeserializeObject<TraderWaypointsState>(File.ReadAllText(Path.Combine(dir, "ModConfig", StateStore.FileName(server))))!;

    [Fact]
    public void FoundSpawnerBecomesWaypointAndFlavourOnClient()
    {
        Start();
        Place(10, 99, 20, "game:trader-male-agriculture");
        server.Tick(2000);
        string printed = Printed();
        Assert.Contains("[P] SendChatMessage: /waypoint addati trader =11 =100 =21 false #4CAF50 Trader: Agriculture", printed);
        Assert.Contains("[P] ShowChatMessage: " + ProfessionStyles.Map["agriculture"].Flavor, printed);
    }

    [Fact]
    public void AutoScanSendsNewSpawnerOnceToEachPlayerAfterInterval()
    {
        Start();
        Join("Q");
        Place(10, 99, 20, "game:trader-male-agriculture");
        // With the stub's Tick, 1999 ms stays below the 2000 ms the test waits for, so nothing is
        // sent; the next 1 ms reaches it and each of the two players gets one waypoint, while a
        // later scan finds nothing new.
        server.Tick(1999);
        Assert.Equal(0, Waypoints());
        server.Tick(1);
        Assert.Equal(2, Waypoints());
        server.Tick(2000);
        Assert.Equal(0, Waypoints());
    }

    [Fact]
    public void FindTradersResendsKnownSpawners()
    {
        Start();
        Place(10, 99, 20, "game:trader-male-agriculture");
        Place(-40, 100, 30, "game:trader-male-artisan");
        server.Tick(2000);
        // Drops the auto-scan's output so that Waypoints counts only what the command sends.
        Printed();
        Assert.Equal("Marked 2 trader(s) within 500 blocks.", Run("/findtraders"));
        Assert.Equal(2, Waypoints());
    }

    [Fact]
    public void RadiusScansWithGivenRadiusAndRefusesNonPositiveOrTooLarge()
    {
        Start();
        Place(600, 100, 0, "game:trader-male-agriculture");
        // The spawner is 600 blocks from the player along x, which is past the default 500 but
        // inside 700.
        Assert.Equal("Marked 0 trader(s) within 500 blocks.", Run("/findtraders"));
        Assert.Equal("Marked 1 trader(s) within 700 blocks.", Run("/findtraders radius 700"));
        foreach (string radius in new[] { "0", "50000" })
            Assert.Equal(EnumCommandStatus.Error, server.ExecuteCommand(player, "/findtraders radius " + radius).Status);
    }

    [Fact]
    public void ClearLetsAutoScanSendTheSameSpawnerAgain()
    {
        Start();
        Place(10, 99, 20, "game:trader-male-agriculture");
        server.Tick(2000);
        Printed();
        Run("/findtraders clear");
        server.Tick(2000);
        Assert.Equal(1, Waypoints());
    }

    [Fact]
    public void ToggleStopsAutoScanAndIsSavedAtOnce()
    {
        Start();
        Assert.Equal("Auto-scan disabled.", Run("/findtraders toggle"));
        // The file is read with no tick and no world save in between, so the command itself must
        // have written it; the second Start then loads the disabled setting.
        Assert.False(Saved().Config.Enabled);
        Start();
        Place(10, 99, 20, "game:trader-male-agriculture");
        server.Tick(2000);
        Assert.Equal(0, Waypoints());
    }

    [Fact]
    public void FirstStartWritesDefaultsAndUnreadableFileIsReplaced()
    {
        Start();
        Assert.Equal(500, Saved().Config.ScanRadius);
        // Overwrites the stored file with text that is not JSON; the next Start must log a warning
        // and write the defaults again.
        File.WriteAllText(Path.Combine(dir, "ModConfig", StateStore.FileName(server)), "{ not json");
        Start();
        Assert.Contains("[Warning] [traderwaypoints] config load failed", Printed());
        Assert.True(Saved().Config.Enabled);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RestartReadsBackMarkedSpawnersSavedByWorldSaveOrTick(bool byWorldSave)
    {
        Start();
        Place(10, 99, 20, "game:trader-male-agriculture");
        Run("/findtraders");
        // Either way the marked spawner must reach the disk before the restart; after it is placed
        // again, the auto-scan sends no waypoint because the spawner is read back as already
        // known.
        if (byWorldSave) server.SaveGame();
        else server.Tick(5000);
        Start();
        Place(10, 99, 20, "game:trader-male-agriculture");
        Printed();
        server.Tick(2000);
        Assert.Equal(0, Waypoints());
    }

    [Fact]
    public void ResolveFallsBackForUnknownOrWronglyCasedKey()
    {
        Assert.Equal("Agriculture", ProfessionStyles.Resolve("agriculture").DisplayName);
        // The lookup is case-sensitive: only the lower-case key matches, and any other spelling
        // gives Fallback.
        Assert.Equal(ProfessionStyles.Fallback, ProfessionStyles.Resolve("Agriculture"));
        Assert.Equal(ProfessionStyles.Fallback, ProfessionStyles.Resolve("blacksmith"));
    }

    // Codes are split at '|'. Null: the spawner is not a trader's.
    [Theory]
    [InlineData("game:trader-male-clothing", "Trader: Clothing")]
    [InlineData("trader-male-clothing", "Trader: Clothing")]
    [InlineData("game:trader-clothing", "Trader: Trader")]
    [InlineData("game:humanoid-trader-agriculture", "Trader: Agriculture")]
    [InlineData("game:wolf-male", null)]
    [InlineData("game:wolf-male|game:trader-male-artisan|game:trader-male-clothing", "Trader: Artisan")]
    public void TraderCodesAndTheirProfession(string codes, string? title)
    {
        Start();
        // In the last case two trader codes are present, and the expected title comes from the
        // first of them.
        Place(10, 99, 20, codes.Split('|'));
        Run("/findtraders");
        string printed = Printed();
        if (title == null) Assert.DoesNotContain("/waypoint", printed);
        else Assert.Contains(title, printed);
    }

    [Fact]
    public void ScanReachesASphereNotABox()
    {
        Start();
        Place(0, 100, 500, "game:trader-male-agriculture");
        Place(400, 100, 400, "game:trader-male-artisan");
        // Distances are straight-line. An offset of 0, 0, 500 is exactly 500 and counts. An offset
        // of 400, 0, 400 is about 565.7 (the square root of 320000) and does not count, even
        // though neither axis passes 500.
        Assert.Equal("Marked 1 trader(s) within 500 blocks.", Run("/findtraders"));
    }

    [Theory]
    [InlineData(" ", "traderwaypoints-default.json")]
    [InlineData("a/b", "traderwaypoints-a_b.json")]
    public void FileNameForBlankOrOddIdentifier(string identifier, string expected) =>
        Assert.Equal(expected, StateStore.FileName(new ServerCoreAPI(dir, identifier)));
}
