// The example host: the game's part and no more. It lays out a small level, a player and the bird as the bird's prefab
// would be, spawns the bird, runs frames at 50 a second, and turns host events into the calls that the game makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Photon.Pun;
using REPOBirdMod;
using UnityEngine;
using UnityEngine.AI;

namespace BirdHost;

/// <summary>
/// Builds the world once in its constructor, then advances it through Apply and RunUntil. Report
/// runs after setup, after each frame and after each event except end, so the output lists every
/// state change and logged message in order, stamped with the clock.
/// </summary>
public class Scene
{
    public const float FrameTime = 0.02f;

    public readonly EnemyBird Bird;
    public readonly Enemy Enemy;
    public readonly PlayerAvatar Player;
    /// <summary>
    /// Every printed line, kept even when output is TextWriter.Null.
    /// </summary>
    public readonly List<string> Lines = new();

    private readonly TextWriter output;
    /// <summary>
    /// Last state printed; Report prints only when the bird's state differs from it.
    /// </summary>
    private EnemyBird.State reportedState;
    /// <summary>
    /// How many of Debug.Messages have been printed, so each message is printed exactly once.
    /// </summary>
    private int reportedMessages;
    /// <summary>
    /// Seconds of duck bucket left. Each frame while it is positive, 0.02 is taken off and
    /// DuckBucketActive is called, so `bucket 0.05` gives three calls (at 0.05, 0.03 and 0.01
    /// left).
    /// </summary>
    private float bucketTimer;

    public Scene(TextWriter output = null)
    {
        this.output = output ?? TextWriter.Null;

        // Must come first. Objects, the clock and the log live in static lists, so without this a
        // second Scene would also update the first one's objects and print its old messages.
        GameObject.UnloadScene();
        // Fixed seed, so the random idle-break delays and other Random draws repeat from run to
        // run.
        UnityEngine.Random.InitState(1);
        // Starts as single player and master; the multiplayer and client events change both later.
        GameManager.multiplayer = false;
        PhotonNetwork.IsMasterClient = true;
        LevelGenerator.Instance = new LevelGenerator { Generated = true };
        GameDirector.instance = new GameDirector();

        // The level: a floor 40 by 40 m; beyond it a pit 6 m deep with a crate standing in it, its top 1 m above the
        // floor; a shelf 0.8 m over the floor in one corner; a wall 3 m high. No navmesh in the pit, on the crate or
        // under the shelf.
        Physics.Boxes.Clear();
        Physics.Boxes.Add((new(-20, -7, -20), new(20, 0, 20)));
        Physics.Boxes.Add((new(20, -8, -20), new(28, -6, 20)));
        Physics.Boxes.Add((new(23, -6, -1), new(25, 1, 1)));
        Physics.Boxes.Add((new(-20, 0.8f, 14), new(-14, 1, 20)));
        Physics.Boxes.Add((new(-0.25f, 0, -12), new(0.25f, 3, -4)));

        NavMesh.Areas.Clear();
        NavMesh.Areas.Add((new(-20, 0, -20), new(20, 0, 14)));
        NavMesh.Areas.Add((new(-14, 0, 14), new(20, 0, 20)));

        foreach (Vector3 position in new[] { new Vector3(0, 0, 0), new(12, 0, 12), new(-12, 0, 8), new(-15, 0, -15), new(15, 0, -15) })
            LevelGenerator.Instance.LevelPoints.Add(Child(null, "level point", position).gameObject.AddComponent<LevelPoint>());

        // The bird, as its prefab is: the enemy and its parts on one object, the physical body on another.
        GameObject birdObject = new("bird");
        birdObject.transform.position = new Vector3(0, 0, 0);

        Enemy = birdObject.AddComponent<Enemy>();
        // The view sits on the bird object because PhotonView.RPC looks for [PunRPC] methods only
        // among its own object's components.
        birdObject.AddComponent<PhotonView>().ViewID = 1;
        birdObject.AddComponent<NavMeshAgent>();
        birdObject.AddComponent<Animator>();

        Bird = birdObject.AddComponent<EnemyBird>();
        // Added after EnemyBird and Animator because AddComponent runs Awake at once, and
        // EnemyBirdAnim's Awake looks up both with GetComponent.
        Bird.anim = birdObject.AddComponent<EnemyBirdAnim>();
        Bird.anim.hurtSound = new Sound { name = "bird hurt" };
        Bird.anim.deathSound = new Sound { name = "bird death" };

        Enemy.NavMeshAgent = birdObject.AddComponent<EnemyNavMeshAgent>();
        Enemy.EnemyParent = birdObject.AddComponent<EnemyParent>();

        GameObject body = new("bird body");
        // Not parented to the bird: the body's child transforms move with the body's position, not
        // the bird object's.
        body.transform.position = birdObject.transform.position;

        Enemy.Rigidbody = body.AddComponent<EnemyRigidbody>();
        Enemy.Rigidbody.enemy = Enemy;
        // One transform serves as both the rigidbody's follow target and the bird's follow offset.
        Enemy.Rigidbody.follow = Bird.followOffsetTransform = Child(birdObject.transform, "follow offset", Vector3.zero);
        Enemy.CenterTransform = Child(body.transform, "center", Vector3.up * 0.3f);
        Enemy.Vision.VisionTransform = Child(body.transform, "eyes", Vector3.up * 0.5f);

        Bird.bodyTransform = Child(body.transform, "body mesh", Vector3.zero);
        Bird.bodyTargetTransform = Child(body.transform, "body target", Vector3.zero);
        Bird.headLookAtTarget = Child(body.transform, "head target", Vector3.up * 0.5f);
        Bird.headLookAtSource = Child(body.transform, "head", Vector3.up * 0.5f);
        // All three springs are one shared SpringQuaternion instance.
        Bird.bodySpring = Bird.rotationSpring = Bird.headLookAtSpring = new SpringQuaternion();
        Bird.featherParticles = Child(body.transform, "feathers", Vector3.zero).gameObject.AddComponent<ParticleSystem>();
        Bird.fleshParticles = Child(body.transform, "flesh", Vector3.zero).gameObject.AddComponent<ParticleSystem>();

        // The player: its head is the camera and what enemies look at.
        GameObject playerObject = new("player");
        Player = playerObject.AddComponent<PlayerAvatar>();
        Player.photonView = playerObject.AddComponent<PhotonView>();
        Player.photonView.ViewID = 2;
        Player.localCamera = Child(playerObject.transform, "player head", Vector3.zero).gameObject.AddComponent<Camera>();
        Player.PlayerVisionTarget.VisionTransform = Player.localCamera.transform;
        GameDirector.instance.PlayerList.Add(Player);
        // Must follow the body's creation, since Place turns the player toward Enemy.Rigidbody.
        Place(new Vector3(5, 0, 5), false);

        // The game holds an enemy despawned until it spawns it.
        Bird.currentState = reportedState = EnemyBird.State.Despawn;
        Bird.OnSpawn();
        Report();
    }

    // Runs frames until the clock reaches the event's time, then applies it. False once the event is `end`.
    public bool Apply(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Blank lines and # comments run no frames and print nothing.
        if (words.Length == 0 || words[0].StartsWith('#'))
            return true;

        try
        {
            // Every word but the command is parsed as a number, so `3.5 player 1 0 2` gives [3.5,
            // 1, 0, 2]. A word that is not a number throws here, before any frame runs.
            float[] numbers = words.Where((_, i) => i != 1).Select(word => float.Parse(word, CultureInfo.InvariantCulture)).ToArray();

            // Lines must come in time order: a time already passed runs no frames, and the event
            // applies at once. A line with a time but no command still runs its frames before
            // words[1] throws.
            RunUntil(numbers[0]);

            switch (words[1])
            {
                case "player":
                case "crawl":
                    Place(new Vector3(numbers[1], numbers[2], numbers[3]), words[1] == "crawl");
                    break;
                case "vision":
                    if (Enemy.Vision.VisionDisabled)
                        break;
                    // Handlers read the triggering player or position from these fields, so each
                    // field is set before its handler is called.
                    Enemy.Vision.onVisionTriggeredPlayer = Player;
                    Bird.OnVision();
                    break;
                case "investigate":
                    Enemy.StateInvestigate.onInvestigateTriggeredPosition = new Vector3(numbers[1], numbers[2], numbers[3]);
                    Bird.OnInvestigate();
                    break;
                case "hurt":
                    Bird.OnHurt();
                    break;
                case "objecthurt":
                    Enemy.Health.onObjectHurtPlayer = Player;
                    Bird.OnObjectHurt();
                    break;
                case "grab":
                    Enemy.Rigidbody.onGrabbedPlayerAvatar = Player;
                    Bird.OnGrabbed();
                    break;
                case "stun":
                    Enemy.stunTimer = numbers[1];
                    break;
                case "death":
                    Bird.OnDeath();
                    break;
                case "leave":
                    Enemy.EnemyParent.forceLeave = true;
                    break;
                case "bucket":
                    bucketTimer = numbers[1];
                    break;
                case "multiplayer":
                case "client":
                    GameManager.multiplayer = true;
                    PhotonNetwork.IsMasterClient = words[1] == "multiplayer";
                    break;
                case "end":
                    // Returns before Report, and the false result stops Program's read loop.
                    return false;
                default:
                    Console.Error.WriteLine($"unknown command, skipped: {line}");
                    break;
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException)
        {
            // Only parse failures and missing arguments land here. Frames already run stay run,
            // and Report still follows.
            Console.Error.WriteLine($"bad line, skipped: {line}");
        }

        Report();

        return true;
    }

    public void RunUntil(float time)
    {
        // Stops at the frame nearest to time, with half a frame of margin absorbing drift from
        // summing 0.02. Starting from 0, time 1 ends after 50 frames near 1.00, and time 0.035
        // ends at 0.04.
        while (Time.time + FrameTime / 2 < time)
        {
            // Bucket time is used up, and DuckBucketActive is called, before each frame's Updates.
            if (bucketTimer > 0)
            {
                bucketTimer -= FrameTime;
                Bird.DuckBucketActive();
            }

            GameObject.RunFrame(FrameTime);
            Report();
        }
    }

    // The player stands (or crawls) there, facing the bird.
    private void Place(Vector3 position, bool crawling)
    {
        Player.transform.position = position;
        Player.isCrawling = crawling;
        // Camera height is 0.3 m crawling and 1.6 m standing, which moves the point the bird's
        // vision targets.
        Player.localCamera.transform.localPosition = Vector3.up * (crawling ? 0.3f : 1.6f);

        Quaternion facing = Quaternion.LookRotation(Enemy.Rigidbody.transform.position - position);
        // Keeps only the yaw, so the player faces the body level whatever the height difference;
        // the camera gets the same rotation separately.
        facing.eulerAngles = new Vector3(0, facing.eulerAngles.y, 0);
        Player.transform.rotation = Player.localCamera.transform.rotation = facing;
    }

    private void Report()
    {
        if (Bird.currentState != reportedState)
        {
            reportedState = Bird.currentState;
            Print($"state {reportedState} body {Enemy.Rigidbody.transform.position}");
        }

        while (reportedMessages < UnityEngine.Debug.Messages.Count)
            Print(UnityEngine.Debug.Messages[reportedMessages++]);
    }

    private void Print(string line)
    {
        // Prefixes the clock six wide with two decimals in invariant format: at 3.5 s the line
        // starts with "  3.50 ".
        line = string.Create(CultureInfo.InvariantCulture, $"{Time.time,6:0.00} {line}");
        Lines.Add(line);
        output.WriteLine(line);
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        Transform transform = new GameObject(name).transform;
        // The parent is set before localPosition, so the position is relative to it; a null parent
        // leaves a root object.
        transform.parent = parent;
        transform.localPosition = localPosition;

        return transform;
    }
}
