/*
 * Runs the agent in-process through Player.Start, Player.Build and Player.Frame. Each test puts
 * its own scene builder in place, so every scene's agent gets a fixed seed and the test's
 * inspector values before any frame runs. Tests then move the agent with Place, feed more keys
 * through Player.Frame, and read the Academy stats, navMetrics and the written files. The stats
 * dictionary and the player are static and shared, which is why the assembly turns off test
 * parallelization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// the agent at work through the example's scene building and frames, keys given as the player gives them
public class AgentTests
{
    /// <summary>
    /// Held by reference, so stats written by any later step show up here; Play clears it so each
    /// test sees only its own episodes.
    /// </summary>
    static readonly Dictionary<string, float> stats = Academy.Instance.StatsRecorder.stats;

    // the player with inspector values set on each scene's agent, seeded; two frames with no key begin the first real episode
    static MLAgentsController Play(Action<MLAgentsController> inspector, string keys = "..")
    {
        // Start queues a load of index 0 that only runs when Frame calls LoadPending, so the
        // builder assigned below is already in place for that first scene. Start also creates a
        // fresh GlobalInfo, so episode counts restart with every Play.
        Player.Start();
        stats.Clear();
        SceneManager.sceneBuilder = index =>
        {
            Player.Build(index);
            MLAgentsController agent = Object.FindObjectOfType<MLAgentsController>();
            // Set before the inspector runs, so an inspector can still override it; the fixed seed
            // is what lets OneSeedGivesOneRunOfMaxEpisodes expect identical files.
            agent.randomSeed = 7;
            inspector(agent);
        };
        // Each character is one frame, so the default ".." runs two Academy steps before the agent
        // is returned.
        foreach (char key in keys) Player.Frame(key);
        // The agent is looked up again because a scene load during the frames may have replaced
        // the one the builder configured.
        return Object.FindObjectOfType<MLAgentsController>();
    }

    // the agent `distance` behind the target at its height, turned `yaw` degrees from facing it
    static void Place(MLAgentsController agent, float distance, float yaw)
    {
        // The offset is along -z, so yaw 0 faces the target and yaw 180 faces away; for example, a
        // target at (2, 0.9, 3) with distance 1 puts the agent at (2, 0.9, 2).
        agent.transform.position = agent.targetObj.transform.position - new Vector3(0, 0, distance);
        agent.transform.rotation = Quaternion.Euler(0, yaw, 0);
    }

    /// <summary>
    /// Atan2(x, z) gives degrees clockwise from +z in (-180, 180]; for example, a forward of (1, 0,
    /// 0) gives 90.
    /// </summary>
    static float Yaw(Transform t) => Mathf.Atan2(t.forward.x, t.forward.z) * Mathf.Rad2Deg;

    // episode setup
    [Fact]
    public void EpisodeSetupPlacesTheAgentAwayFromAReachableTarget()
    {
        // every object of the room an apple: the target's type is cut down to numDuplicates
        MLAgentsController agent = Play(a => Array.ForEach(Object.FindObjectsOfType<SimObjPhysics>(), sop => sop.Type = SimObjType.Apple));
        // The episode begun during Play's frames is the first, so the flag is cleared and the
        // count is exactly one.
        Assert.False(agent.globalInfo.isFirstEpisode);
        Assert.Equal(1, agent.globalInfo.EpisodeCount);
        Assert.Equal(SimObjType.Apple, agent.targetObjType);
        // Every object was made an apple, so after setup the objects left of the target's type are
        // all there is.
        Assert.Equal(agent.numDuplicates, Object.FindObjectsOfType<SimObjPhysics>().Length);
        // The start is required to lie more than one move beyond the stopping distance in the
        // horizontal plane.
        Assert.True(MLAgentsController.Euclidean2D(agent.transform.position, agent.targetObj.transform.position) > agent.maxStoppingDistance + agent.moveMagnitude);
        Assert.True(agent.navMetrics.minPathLength > 0);
    }

    // a draw that is not a target type is drawn again; only a scene without any target is thrown away
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RandomTargetIsDrawnUntilATargetType(bool anyTarget)
    {
        MLAgentsController agent = Play(a => { });
        SimObjPhysics[] sops = Object.FindObjectsOfType<SimObjPhysics>();
        // Fridge is a SimObjType but not a TargetSimObjType, so after this at most one object can
        // be drawn as a target.
        foreach (SimObjPhysics sop in sops) sop.Type = SimObjType.Fridge;
        sops[0].Type = anyTarget ? SimObjType.Apple : SimObjType.Fridge;
        agent.SelectRandomTargetObj(agent.physicsSceneManager);
        // With no target type left, the call leaves no agent in the scene, and targetObjType keeps
        // Fridge from its last draw.
        Assert.Equal(anyTarget, Object.FindObjectOfType<MLAgentsController>() != null);
        Assert.Equal(anyTarget ? SimObjType.Apple : SimObjType.Fridge, agent.targetObjType);
    }

    // keyboard control
    [Theory]
    [InlineData('w', 1, 0f, 0)]
    [InlineData('a', 0, -15f, 0)]
    [InlineData('d', 0, 15f, 0)]
    [InlineData('s', 0, 0f, 1)]
    [InlineData('x', 0, 0f, 0)]
    public void KeysGiveActions(char key, int movesAhead, float turned, int stops)
    {
        MLAgentsController agent = Play(a => { });
        float yaw = Yaw(agent.transform);
        Player.Frame(key);
        // A blocked move travels nothing but adds a collision, so both cases count as one move
        // ahead.
        Assert.Equal(movesAhead, (int)Math.Round(agent.navMetrics.pathTravelled / agent.moveMagnitude) + agent.navMetrics.numCollisions);
        // The yaw change is wrapped into [-180, 180); for example, 170 to -175 gives (-175 - 170 +
        // 540) % 360 - 180 = 15.
        Assert.Equal(turned, (Yaw(agent.transform) - yaw + 540f) % 360f - 180f, 3);
        Assert.Equal(stops, agent.navMetrics.stopActions);
    }

    // acting and rewards
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MoveAheadIsPenalizedWhenBlocked(bool blocked)
    {
        MLAgentsController agent = Play(a => { });
        Place(agent, 0.2f, blocked ? 0f : 180f); // the target's box just ahead, or behind
        Vector3 start = agent.transform.position;
        float reward = agent.GetCumulativeReward();
        Player.Frame('w');
        // A blocked move leaves the agent where it was, to four decimals.
        Assert.Equal(blocked ? 0f : agent.moveMagnitude, Vector3.Distance(start, agent.transform.position), 4);
        Assert.Equal(blocked ? 1 : 0, agent.navMetrics.numCollisions);
        // With the default Rewards, a blocked step changes the reward by -0.01 - 0.05 = -0.06 and
        // a free step by -0.01.
        Assert.Equal(reward + agent.rewardSetup.timePenalty + (blocked ? agent.rewardSetup.collisionPenalty : 0f), agent.GetCumulativeReward(), 4);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(4)]
    [InlineData(9)]
    public void StopSucceedsWithinTheStopsCounted(int wrongStops)
    {
        MLAgentsController agent = Play(a => { });
        Place(agent, 1f, 180f);
        // Facing away, each stop is wrong; that these frames don't end the episode shows in the
        // success checked afterwards.
        for (int i = 0; i < wrongStops; i++) Player.Frame('s');
        Place(agent, 1f, 0f);
        Player.Frame('s');
        Assert.Equal(1f, stats["Train/Success"]);
        // A success counts for n stops only when it came within n stops; for example, 2 wrong
        // stops put the success on stop 3, so only the 3, 5 and 10 entries are 1.
        foreach (int n in new[] { 1, 2, 3, 5, 10 }) Assert.Equal(wrongStops < n ? 1f : 0f, stats[$"Train/Success_{n}STOP"]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WrongStopIsPenalizedAndEndsTheEpisodeWithAllowOneStop(bool allowOneStop)
    {
        MLAgentsController agent = Play(a => a.forceRestartAtStop = allowOneStop);
        Place(agent, 1f, 180f);
        float reward = agent.navMetrics.reward;
        Player.Frame('s');
        if (allowOneStop)
        {
            Assert.Equal(0f, stats["Train/Success"]);
            // The logged reward holds the wrong-stop penalty but no time penalty for that step.
            Assert.Equal(reward + agent.rewardSetup.wrongStopPenalty, stats["Train/Reward"], 4);
        }
        else
        {
            // Without the option, a wrong stop logs nothing, and the episode goes on with both
            // penalties added: -0.5 - 0.01 = -0.51.
            Assert.Empty(stats);
            Assert.Equal(reward + agent.rewardSetup.wrongStopPenalty + agent.rewardSetup.timePenalty, agent.navMetrics.reward, 4);
        }
    }

    // observations
    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void ObservationsHoldTargetGesturesPoseAndInterventionFlag(bool body, bool hand)
    {
        MLAgentsController agent = Play(a => { a.gestureSetup.useBody = body; a.gestureSetup.useHand = hand; });
        IReadOnlyList<float> obs = agent.GetObservations();
        // The layout is a 12-wide target one-hot, 80 body-gesture floats, 184 hand-gesture floats
        // (3 + 25 joints × 7 + 3 + 3), 3 for position, 4 for rotation and 1 intervention flag: 284
        // in all.
        Assert.Equal(12 + 80 + 184 + 3 + 4 + 1, obs.Count);
        // The index goes through the TargetSimObjType name because SimObjType has a different
        // order.
        Assert.Equal(1f, obs[(int)Enum.Parse<TargetSimObjType>(agent.targetObjType.ToString())]);
        Assert.Equal(1f, obs.Take(12).Sum());
        // The gesture slices stay all zero unless their setup flag is on.
        Assert.Equal(body, obs.Skip(12).Take(80).Any(o => o != 0));
        Assert.Equal(hand, obs.Skip(92).Take(184).Any(o => o != 0));
        Vector3 p = agent.NormalizeCoords(agent.transform.position);
        Quaternion r = agent.transform.rotation;
        // The last 8 values start at 92 + 184 = 276; the flag is 0 with no intervention in play.
        Assert.Equal(new[] { p.x, p.y, p.z, r.x, r.y, r.z, r.w, 0f }, obs.Skip(276));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EpisodeEndLogsSplAndDts(bool success)
    {
        MLAgentsController agent = Play(a => a.MaxStep = 3);
        Place(agent, success ? 1f : 3f, success ? 0f : 180f);
        // Travelling twice the shortest path makes SPL 0.5 on success, that is, minPathLength over
        // pathTravelled.
        agent.navMetrics.pathTravelled = 2 * agent.navMetrics.minPathLength;
        foreach (char key in success ? "s" : "..") Player.Frame(key);
        Assert.Equal(success ? 0.5f : 0f, stats["Train/SPL"], 4);
        // DTS is what is left of the distance once the stopping distance is taken off: 0 on
        // success, 3 minus maxStoppingDistance when the episode times out 3 away.
        Assert.Equal(success ? 0f : 3f - agent.maxStoppingDistance, stats["Train/DTS"], 4);
        Assert.Null(Object.FindObjectOfType<MLAgentsController>()); // a new scene loads
    }

    // one seed, one run: the same keys write the same file, afresh, and --maxepisode ends the run after its episodes
    [Fact]
    public void OneSeedGivesOneRunOfMaxEpisodes()
    {
        // Each run of the test gets a fresh temporary folder, so no file from a previous run is
        // read.
        string cwd = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var runs = new List<string>();
        for (int run = 0; run < 2; run++)
        {
            Play(a => { a.cwd = cwd; a.logPlayerData = true; a.useMaxEpisode = true; a.inferenceMaxEpisodes = 2; a.MaxStep = 6; },
                string.Concat(Enumerable.Repeat("wawds", 10)));
            // Reaching inferenceMaxEpisodes sets the quitting flag, after which Frame returns
            // false.
            Assert.True(Application.isQuitting);
            runs.Add(File.ReadAllText(cwd + "/data/_data.json"));
        }
        // One JSON line per episode, so exactly two.
        Assert.Equal(2, runs[0].Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        // Equal text shows that the second run rewrote the file instead of appending, and that the
        // seed made both runs identical.
        Assert.Equal(runs[0], runs[1]);
    }

    // gestures
    [Theory]
    [InlineData(false, false, false)]
    [InlineData(true, false, false)]
    [InlineData(true, false, true)]
    [InlineData(true, true, false)]
    public void GestureModelPointsAtTheTarget(bool gesture, bool ik, bool newGestures)
    {
        MLAgentsController agent = Play(a => { a.gestureSetup.useHand = gesture; a.useIK = ik; a.useNewGestures = newGestures; });
        GameObject model = GameObject.Find("GestureModel");
        // Build always creates GestureModel, so its absence shows it is removed when no gesture is
        // in use.
        Assert.Equal(gesture, model != null);
        if (!gesture) return;

        // The model's position plus 0.85 in y must match a reachable grid point to within 1 mm.
        Vector3 feet = model.transform.position + new Vector3(0f, 0.85f, 0f);
        Assert.Contains(agent.physicsController.getReachablePositions(1f, 10000, false), p => Vector3.Distance(p, feet) < 0.001f);
        Vector3 toTarget = agent.targetObj.transform.position - model.transform.position;
        // Only the horizontal direction is compared, as AdjustOrientationTo turns the model only
        // about the vertical axis.
        Assert.True(Vector3.Angle(model.transform.forward, new Vector3(toTarget.x, 0f, toTarget.z)) < 0.1f);
        Animator animator = model.GetComponent<Animator>();
        if (ik)
        {
            // With IK on, the right hand's goal is exactly the target's position, as set in
            // OnAnimatorIK.
            Assert.Equal(agent.targetObj.transform.position, animator.GetIKPosition(AvatarIKGoal.RightHand));
            return;
        }
        GesturePlayBack playBack = agent.gesturePlayBack;
        // The chosen clips come from the placeholder lists that Build fills by reflection: the
        // test lists for new gestures, the train lists otherwise.
        Assert.Contains(playBack.bodyDemoInPlay, newGestures ? playBack.gestureBodyDemosTest : playBack.gestureBodyDemosTrain);
        Assert.Contains(playBack.handDemoInPlay, newGestures ? playBack.gestureHandDemosTest : playBack.gestureHandDemosTrain);
        // The body animator's override controller has the chosen body demo in the HumanoidIdle
        // slot.
        Assert.Same(playBack.bodyDemoInPlay, ((AnimatorOverrideController)animator.runtimeAnimatorController)["HumanoidIdle"]);
    }

    [Theory]
    [InlineData(120f, 90f, false)]
    [InlineData(120f, 150f, true)]
    [InlineData(60f, 90f, true)]
    public void InterventionIsNeededBeyondTheAngle(float angle, float facing, bool needed)
    {
        MLAgentsController agent = Play(a => a.interventionAngle = angle);
        Transform target = agent.targetObj.transform;
        Vector3 facingNorm = Quaternion.Euler(0f, facing, 0f) * new Vector3(0f, 0f, 1f);
        // The agent stands 2 behind the target, so the direction to it is +z. A facing of 90 is
        // 90° off, which is under 120 (not needed) but over 60 (needed); a facing of 150 is over
        // 120 (needed).
        Assert.Equal(needed, agent.CheckInterventionNeed(target, target.position - new Vector3(0f, 0f, 2f), facingNorm));
    }

    // intervention
    [Fact]
    public void InterventionPlaysWhileTheAgentFacesAway()
    {
        // a human emulator apart from the intervening body, with the same joint names
        GameObject emulator = null;
        MLAgentsController agent = Play(a =>
        {
            a.gestureSetup.useIntervention = true;
            emulator = new GameObject("Emulator");
            // The emulator copies the model's joint names, so the gesture snapshot can be told
            // apart by reading from this object and not from the intervening body.
            foreach (string joint in Intervention.trackedJoints) new GameObject(joint).transform.SetParent(emulator.transform);
            Object.FindObjectOfType<Intervention>().humanEmulatorGameObject = emulator;
        });
        // GetComponentsInChildren lists the root first and then the children in order, so Last is
        // the last tracked joint.
        Transform neck = emulator.transform.GetComponentsInChildren<Transform>().Last();
        neck.rotation = Quaternion.Euler(30f, 60f, 0f);
        var gesture = new VectorSensor();
        agent.intervention.TakeGestureSnapshot(gesture);
        // That joint's rotation appears at offsets 70 to 73 of the gesture snapshot.
        Assert.Equal(new[] { neck.rotation.x, neck.rotation.y, neck.rotation.z, neck.rotation.w }, gesture.observations.Skip(70).Take(4));

        Place(agent, 3f, 0f);
        Player.Frame('.');
        // These are the baseline counts while the agent faces the target.
        int interventions = agent.navMetrics.numInterventions, steps = agent.navMetrics.stepsInIntervention;

        Place(agent, 3f, 180f);
        Player.Frame('.');
        // Facing away starts an intervention, which spawns a clone of the label and adds one to
        // each count.
        Assert.True(agent.intervention.interventionInPlay);
        Assert.NotNull(GameObject.Find("InterventionLabel(Clone)"));
        Assert.Equal(interventions + 1, agent.navMetrics.numInterventions);
        Assert.Equal(steps + 1, agent.navMetrics.stepsInIntervention);
        var sensor = new VectorSensor();
        agent.intervention.TakeInterventionSnapshot(sensor);
        Vector3 body = agent.NormalizeCoords(agent.intervention.transform.position);
        // The intervention snapshot starts with flag 1 and the body's normalized position; 81
        // floats in all.
        Assert.Equal(new[] { 1f, body.x, body.y, body.z }, sensor.observations.Take(4));
        Assert.Equal(81, sensor.observations.Count);

        Place(agent, 3f, 0f);
        Player.Frame('.');
        Assert.False(agent.intervention.interventionInPlay);
        Assert.Null(GameObject.Find("InterventionLabel(Clone)"));
        // Facing the target again ends the intervention and removes the label; the step count
        // doesn't rise.
        Assert.Equal(steps + 1, agent.navMetrics.stepsInIntervention);
    }

    // WriteToCSV
    [Fact]
    public void WriteToCsvAppendsTheLastObservations()
    {
        string cwd = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        MLAgentsController agent = Play(a => a.cwd = cwd);
        // The data folder is made here, before either write.
        Directory.CreateDirectory(cwd + "/data");
        agent.WriteToCSV("obs.csv");
        agent.WriteToCSV("obs.csv");
        string[] lines = File.ReadAllLines(cwd + "/data/obs.csv");
        Assert.Equal(2, lines.Length);
        // The last line holds the agent's current observations, comma-separated.
        Assert.Equal(agent.GetObservations(), lines[1].Split(',').Select(float.Parse));
    }
}
