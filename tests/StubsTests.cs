/*
 * Jobs of the app that reach a server outside the program, run through the app's own network
 * code against the stand-ins of stubs/ (an HTTPS host name mapped to 127.0.0.1, and the local AI
 * port 11434). They need `bash stubs/start.sh`; without it they are skipped, except under .ci/run,
 * which starts the stand-ins and sets STUBS_REQUIRED=1.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Xunit;

public class StubsTests
{
    [StubsFact]
    public void PokedexQuestionIsAnsweredFromPokeApiOverHttps()
    {
        PokemonLookup.ResetForTests();
        string answer;
        Assert.Equal(PokemonLookup.Result.Found, PokemonLookup.TryAnswer("what number is Pikachu in the pokedex?", out answer));
        Assert.Equal("Pikachu is number 25 in the National Pokédex. Source: PokéAPI.", answer);
        Assert.Equal(PokemonLookup.Result.Found, PokemonLookup.TryAnswer("who is #150", out answer));
        Assert.Equal("Number 150 in the National Pokédex is Mewtwo. Source: PokéAPI.", answer);
        // The service's 404 is a verdict, not a network failure.
        Assert.Equal(PokemonLookup.Result.NotFound, PokemonLookup.TryAnswer("what number is Notamon", out answer));
    }

    [StubsFact]
    public void LocalAiSetupPullsAModelWithProgressAndThenFindsItInstalled()
    {
        var ai = new AiSetup { MainModel = "stubs-test-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ":3b" };
        AiSetup.State before = ai.Inspect();
        Assert.True(before.OllamaRunning);
        Assert.False(before.MainInstalled);

        var percents = new List<int>();
        Assert.True(ai.Pull(ai.MainModel, (pct, status) => percents.Add(pct)));
        Assert.Contains(50, percents);
        Assert.Contains(100, percents);

        AiSetup.State after = ai.Inspect();
        Assert.True(after.MainInstalled);
        Assert.True(after.MissingBytes < before.MissingBytes);
    }
}

/// <summary>A fact that is skipped, with the reason, when the stand-ins are not running.</summary>
sealed class StubsFactAttribute : FactAttribute
{
    public StubsFactAttribute()
    {
        if (Environment.GetEnvironmentVariable("STUBS_REQUIRED") == "1") return;
        try
        {
            using (var c = new TcpClient())
                if (c.ConnectAsync("127.0.0.1", 11434).Wait(1000) && c.Connected) return;
        }
        catch { }
        Skip = "The stand-ins for the outside servers are not running: start them with bash stubs/start.sh";
    }
}
