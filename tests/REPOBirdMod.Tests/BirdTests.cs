/*
 * Drives the bird through scripted host events and checks its state changes, timings, positions
 * and printed lines, one fact per behaviour. Each test builds a fresh scene with Run, which
 * applies every event line in turn and stops the clock at the last event's time. Until then
 * advances frame by frame to a deadline. States, When, Body and TargetPosition read results back
 * from the printed lines or from the objects themselves. Times are checked within ranges of about
 * one frame, because the clock only moves in FrameTime steps.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BirdHost;
using Photon.Pun;
using UnityEngine;
using Xunit;
using State = REPOBirdMod.EnemyBird.State;

// The host's stand-ins keep the game's state in statics: one scene at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace REPOBirdMod.Tests;

// Each of the bird's behaviours, run through the example host's scene and host events.
public class BirdTests
{
    // Runs the host events, one a line, through the example host's scene; the clock stops at the last one.
    private static Scene Run(params string[] events)
    {
        // A fresh scene per call, so no state carries over from an earlier run; with no events the
        // clock stays at zero.
        Scene scene = new();

        foreach (string line in events)
            scene.Apply(line);

        return scene;
    }

    // Events that say the bird sees the player every 1.5 s, from `from` to `to` seconds.
    private static string[] Sightings(float from, float to) =>
        Enumerable.Range(0, (int)((to - from) / 1.5f) + 1).Select(i => (from + i * 1.5f).ToString(CultureInfo.InvariantCulture) + " vision").ToArray();

    // Runs frames until the condition holds or the clock reaches the limit; the clock then.
    private static float Until(Scene scene, Func<bool> done, float limit)
    {
        // The condition is checked before any frame runs, so if it already holds the current time
        // is returned unchanged; otherwise the clock stops at the first frame whose time reaches
        // the limit.
        while (!done() && Time.time < limit)
            scene.RunUntil(Time.time + Scene.FrameTime);

        // Fails the test with the limit in the message rather than returning a time at which the
        // condition never held.
        Assert.True(done(), $"not reached by {limit} s");

        return Time.time;
    }

    /// <summary>
    /// Shorthand for waiting until the bird's own current state equals the given one.
    /// </summary>
    private static float Until(Scene scene, State state, float limit) => Until(scene, () => scene.Bird.currentState == state, limit);

    // The states that the host printed, in order.
    private static string[] States(Scene scene) =>
        scene.Lines.Where(line => line.Contains(" state ")).Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[2]).ToArray();

    // The time of the first printed line that contains the text.
    private static float When(Scene scene, string text) =>
        float.Parse(scene.Lines.First(line => line.Contains(text))[..6], CultureInfo.InvariantCulture);

    private static Vector3 Body(Scene scene) => scene.Enemy.Rigidbody.transform.position;

    /// <summary>
    /// Reads the private field by reflection. If the field is renamed, GetField returns null and
    /// the GetValue call throws.
    /// </summary>
    private static Vector3 TargetPosition(Scene scene) =>
        (Vector3)typeof(EnemyBird).GetField("targetPosition", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scene.Bird);

    [Fact]
    public void Spawn()
    {
        Scene scene = Run("0 end");

        Assert.Equal(State.Spawn, scene.Bird.currentState);
        Assert.Contains(scene.Lines, line => line.Contains("animator trigger Spawn"));
        // Spawning lasts about two seconds: Idle must arrive no later than one frame after 2 s.
        Assert.InRange(Until(scene, State.Idle, 3), 2, 2.05f);
    }

    [Fact]
    public void IdleThenRoamToALevelPointThenIdle()
    {
        Scene scene = Run();
        float idle = Until(scene, State.Idle, 3);

        // Idle waits 2 to 5 s before Roam; the extra 0.05 s allows for frame rounding.
        Assert.InRange(Until(scene, State.Roam, 8) - idle, 2, 5.05f);
        Until(scene, State.Idle, 30);
        // Roaming ends within 3.1 m of a level point that is 10 to 25 m from the origin.
        Assert.Contains(LevelGenerator.Instance.LevelPoints, point => Vector3.Distance(point.transform.position, Body(scene)) < 3.1f &&
            Vector3.Distance(point.transform.position, Vector3.zero) is >= 10 and <= 25);
    }

    [Fact]
    public void InvestigateGoesToTheNoiseThenIdle()
    {
        Scene scene = Run("3 investigate 8 0 -6");

        Assert.Equal(State.Investigate, scene.Bird.currentState);
        Until(scene, State.Idle, 10);
        // The bird walks to the noise itself, within 0.1 m, before it goes back to Idle.
        Assert.True(Vector3.Distance(Body(scene), new Vector3(8, 0, -6)) < 0.1f);
    }

    [Fact]
    public void NoticeThenFollowToInFrontOfThePlayer()
    {
        Scene scene = Run("0 player 8 0 0", "2.5 vision");

        Assert.Equal(State.Notice, scene.Bird.currentState);
        scene.RunUntil(3);
        // A yaw of about 90 degrees means the head faces +x, toward the player at (8, 0, 0).
        Assert.InRange(scene.Bird.headLookAtSource.rotation.eulerAngles.y, 89, 91);
        Assert.InRange(Until(scene, State.GoToPlayer, 4), 3.5f, 3.55f);

        scene.Apply("7 vision");
        Assert.InRange(Until(scene, State.Idle, 10), 8.95f, 9.05f);
        // With the player at x = 8, the bird stops 1.5 m short of the player on the same line.
        Assert.True(Vector3.Distance(Body(scene), new Vector3(6.5f, 0, 0)) < 0.1f);
    }

    // The player on the crate in the pit: the point in front of the player is over the pit.
    private static Scene Crate() => Run(new[] { "0 player 23.5 1 0" }.Concat(Sightings(2.5f, 8.5f)).ToArray());

    [Fact]
    public void PlayerOnTheCrateMakesItJumpTowardThePlayer()
    {
        Scene scene = Crate();

        Until(scene, State.GoToPlayerOver, 11);
        // Over the pit the target is the player's own position, (23.5, 1, 0).
        Assert.True(Vector3.Distance(TargetPosition(scene), new Vector3(23.5f, 1, 0)) < 0.1f);
        Until(scene, () => scene.Enemy.Jump.jumping, 14);
        // A jump toward the player: forward along +x and upward at the same time.
        Assert.True(scene.Enemy.Rigidbody.velocity.x > 1 && scene.Enemy.Rigidbody.velocity.y > 1);
    }

    [Fact]
    public void PlayerUnderTheShelfThenBackOnTheNavmesh()
    {
        Scene scene = Run(new[] { "0 crawl -17 0 17" }.Concat(Sightings(2.5f, 11.5f)).ToArray());

        Until(scene, State.GoToPlayerUnder, 12);
        scene.Apply("13 player -10 0 10");
        Until(scene, State.GoToPlayer, 15);
        // The last three printed states, in order: under the shelf, back to the navmesh, then the
        // normal follow.
        Assert.Equal(new[] { "GoToPlayerUnder", "MoveBackToNavmesh", "GoToPlayer" }, States(scene)[^3..]);
    }

    [Fact]
    public void FallenIntoThePitItFliesBack()
    {
        Scene scene = Crate();

        Until(scene, State.FlyBackToNavmesh, 13);
        Until(scene, () => Body(scene).y < -5, 14);
        // Gravity is off while it flies, even though it has sunk below y = -5.
        Assert.False(scene.Enemy.Rigidbody.gravity);
        Until(scene, State.FlyBackToNavmeshStop, 30);
        // It stops only once its body lies within 0.1 m of the navmesh.
        Assert.True(UnityEngine.AI.NavMesh.SamplePosition(Body(scene), out _, 0.1f, -1));
        Until(scene, State.Idle, 32);
    }

    [Fact]
    public void HurtWhileFollowingItTransformsAndChases()
    {
        Scene scene = Run("0 player -3 0 -8", "2.5 vision", "4 hurt", "6 player 3 0 -8");

        Until(scene, State.MoveBackToNavmesh, 20);
        // Indices 3 to 8 skip the first three printed states and cover the attack from the follow
        // up to the move back.
        Assert.Equal(new[] { "GoToPlayer", "AttackStart", "Transform", "ChaseNavmesh", "ChaseTowards", "ChaseMoveBack" }, States(scene)[3..9]);
        Assert.Equal("DeTransform", States(scene)[^2]);
        Assert.Contains(scene.Lines, line => line.Contains("sound bird hurt"));
        Assert.Contains(scene.Lines, line => line.Contains("particles flesh"));

        // The chase lasts 10 s, give or take a frame.
        Assert.InRange(When(scene, "state DeTransform") - When(scene, "state ChaseNavmesh"), 9.95f, 10.05f);

        scene = Run("0 player 3 0 3", "3 objecthurt");
        Assert.Equal(State.AttackStart, scene.Bird.currentState);
        Until(scene, State.ChaseNavmesh, 6);
        // A hurt from an object raises the body above 1.3 m by the time the chase starts.
        Assert.True(Body(scene).y > 1.3f);
    }

    [Fact]
    public void GrabbedItPecksThenChasesForTwentySeconds()
    {
        Scene scene = Run("0 player 2 0 2", "3 grab");

        Assert.Equal(State.PeckStart, scene.Bird.currentState);
        float chase = Until(scene, State.ChaseNavmesh, 6);
        scene.RunUntil(chase + Scene.FrameTime);
        Assert.Equal(new[] { "PeckStart", "Peck", "ChaseNavmesh" }, States(scene)[2..5]);
        Assert.Contains(scene.Lines, line => line.Contains("grab released"));
        // While chasing after a peck, the agent stops 0.8 m from its target.
        Assert.Equal(0.8f, scene.Bird.GetComponent<UnityEngine.AI.NavMeshAgent>().stoppingDistance);

        Until(scene, () => scene.Bird.peckCheck, 10);
        Assert.InRange(Until(scene, State.DeTransform, 30) - chase, 19.95f, 20.05f);

        scene = Run("0 player 0 0 -14", "1 grab", "3.2 hurt");
        Assert.Equal(State.AttackStart, scene.Bird.currentState);
        // A hurt during the peck attack starts a normal attack and clears the peck chase flag.
        Assert.False(scene.Bird.peckChase);
    }

    [Fact]
    public void AfterAStunItAttacksTheNearestPlayerWithinTenMetres()
    {
        Scene scene = Run("0 player 4 0 4", "3 stun 2");

        Until(scene, State.Stun, 3.1f);
        // The stun lasts 2 s from 3 s, so the attack starts at about 5 s. The player at (4, 0, 4)
        // is about 5.7 m away, within 10 m.
        Assert.InRange(Until(scene, State.AttackStart, 6), 4.99f, 5.05f);

        scene = Run("0 player 12 0 12", "3 stun 2");
        Until(scene, State.Stun, 3.1f);
        // At (12, 0, 12) the player is about 17 m away, beyond 10 m, so after the stun the bird
        // goes back to Idle.
        Until(scene, State.Idle, 6);
    }

    [Fact]
    public void ToldToLeaveItWalksFarFromThePlayersThenIdles()
    {
        Scene scene = Run("0 player 12 0 12", "3 leave");

        Until(scene, State.Leave, 3.1f);
        Until(scene, State.Idle, 20);
        // After leaving, the bird idles 30 to 50 m from the player.
        Assert.InRange(Vector3.Distance(Body(scene), scene.Player.transform.position), 30, 50);

        scene.Enemy.CurrentState = EnemyState.Leave;
        Until(scene, State.Despawn, 21);

        scene = Run(new[] { "0 player 8 0 0" }.Concat(Sightings(2.5f, 130)).ToArray());
        // Sightings every 1.5 s from 2.5 s to 130 s give 86 events, and the bird still leaves
        // between 123 and 124 s.
        Assert.InRange(When(scene, "state Leave"), 123, 124);
    }

    [Fact]
    public void DeathShakesShowsFeathersSoundsAndDespawns()
    {
        Scene scene = Run("3 death");

        foreach (string seen in new[] { "camera shake", "camera impact", "particles feathers", "sound bird death", "despawn" })
            Assert.Contains(scene.Lines, line => line.StartsWith("  3.00 " + seen));
    }

    [Fact]
    public void DuckBucketSlowsAndBlindsTheCalmBird()
    {
        Scene scene = Run("2.5 investigate -15 0 0", "2.5 bucket 2", "4.5 vision");

        Assert.Equal(State.Investigate, scene.Bird.currentState);
        // In 2 s the slowed bird has moved only about 1 m toward x = -15.
        Assert.InRange(Body(scene).x, -1.2f, -0.8f);
        Assert.True(scene.Enemy.EnemyParent.SpawnedTimerPaused > 0);

        scene.Apply("4.7 vision");
        Assert.Equal(State.Investigate, scene.Bird.currentState);
        scene.Apply("5.2 vision");
        // The sighting at 4.7 s is still ignored, but the one at 5.2 s is seen.
        Assert.Equal(State.Notice, scene.Bird.currentState);

        scene = Run("0 player 3 0 3", "3 objecthurt", "3 bucket 1", "3.5 vision");
        // The bucket does not blind a bird that is already attacking.
        Assert.False(scene.Enemy.Vision.VisionDisabled);
    }

    [Fact]
    public void InIdleTheIdleBreakerFiresOnce()
    {
        Scene scene = Run();

        Until(scene, State.Idle, 3);
        scene.RunUntil(Time.time + Scene.FrameTime);
        // Exactly one IdleBreak trigger, even one frame after Idle begins.
        Assert.Single(scene.Lines, line => line.Contains("animator trigger IdleBreak"));
    }

    [Fact]
    public void MultiplayerStateAndTargetGoOutByRpcFromTheMasterOnly()
    {
        Scene scene = Run("0 multiplayer", "2.5 vision");

        Assert.Contains(scene.Lines, line => line.EndsWith("rpc UpdateStateRPC(Idle)"));
        Assert.Contains(scene.Lines, line => line.EndsWith("rpc UpdatePlayerTargetRPC(2)"));
        Assert.Equal(State.Notice, scene.Bird.currentState);

        scene = Run("0 client");
        // The RPC is marked as sent by this client. The client in this scene is not the master, so
        // the master-only check discards the request to roam.
        scene.Bird.GetComponent<PhotonView>().RPC("UpdateStateRPC", RpcTarget.All, State.Roam);
        scene.RunUntil(5);
        // The client runs no state machine of its own, so even at 5 s the bird is still in Spawn.
        Assert.Equal(State.Spawn, scene.Bird.currentState);
    }

    [Fact]
    public void HandlersIgnoreTheStatesTheyDoNotServe()
    {
        Assert.Equal(State.AttackStart, Run("0 player 3 0 3", "3 objecthurt", "3.2 grab").Bird.currentState);
        Assert.Equal(State.Stun, Run("3 stun 5", "3.5 grab").Bird.currentState);
        Assert.Equal(State.GoToPlayer, Run("0 player 8 0 0", "2.5 vision", "4 investigate -10 0 0").Bird.currentState);

        Scene scene = Run("3 end");
        scene.Enemy.Health.onObjectHurtPlayer = null;
        // With no player recorded, an object hurt leaves an idle bird in Idle.
        scene.Bird.OnObjectHurt();
        Assert.Equal(State.Idle, scene.Bird.currentState);
    }
}
