using System.Globalization;
using System.Linq;
using BirdHost;
using REPOBirdMod;
using Xunit;

// The host's stand-ins keep the game's state in statics: one scene at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace REPOBirdMod.Tests;

public class BirdTests
{
    // Runs the host events, one a line, through the example host's scene.
    private static Scene Run(params string[] events)
    {
        Scene scene = new();

        foreach (string line in events)
            scene.Apply(line);

        return scene;
    }

    // The time of the first printed line that contains the text, or -1.
    private static float When(Scene scene, string text, float after = 0)
    {
        string line = scene.Lines.FirstOrDefault(l => l.Contains(text) && float.Parse(l[..6], CultureInfo.InvariantCulture) >= after);

        return line == null ? -1 : float.Parse(line[..6], CultureInfo.InvariantCulture);
    }

    [Fact]
    public void Spawn()
    {
        Scene scene = Run("0 end");

        Assert.Equal(EnemyBird.State.Spawn, scene.Bird.currentState);
        Assert.Contains(scene.Lines, line => line.Contains("animator trigger Spawn"));

        scene.RunUntil(2.1f);
        Assert.Equal(EnemyBird.State.Idle, scene.Bird.currentState);
        Assert.InRange(When(scene, "state Idle"), 1.99f, 2.05f);
    }
}
