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

// the jobs through the example's scene building and frames, keys given as the player gives them
public class JobTests
{
    static readonly Dictionary<string, float> stats = Academy.Instance.StatsRecorder.stats;

    // the player with inspector values set on each scene's agent, seeded; two frames with no key begin the first real episode
    static MLAgentsController Play(Action<MLAgentsController> inspector, string keys = "..")
    {
        Player.Start();
        stats.Clear();
        SceneManager.sceneBuilder = index =>
        {
            Player.Build(index);
            MLAgentsController agent = Object.FindObjectOfType<MLAgentsController>();
            agent.randomSeed = 7;
            inspector(agent);
        };
        foreach (char key in keys) Player.Frame(key);
        return Object.FindObjectOfType<MLAgentsController>();
    }

    // the agent `distance` behind the target at its height, turned `yaw` degrees from facing it
    static void Place(MLAgentsController agent, float distance, float yaw)
    {
        agent.transform.position = agent.targetObj.transform.position - new Vector3(0, 0, distance);
        agent.transform.rotation = Quaternion.Euler(0, yaw, 0);
    }

    [Fact]
    public void InterventionPlaysWhileTheAgentFacesAway()
    {
        MLAgentsController agent = Play(a => a.gestureSetup.useIntervention = true);
        Place(agent, 3f, 0f);
        Player.Frame('.');
        int interventions = agent.navMetrics.numInterventions, steps = agent.navMetrics.stepsInIntervention;

        Place(agent, 3f, 180f);
        Player.Frame('.');
        Assert.True(agent.intervention.interventionInPlay);
        Assert.NotNull(GameObject.Find("InterventionLabel(Clone)"));
        Assert.Equal(interventions + 1, agent.navMetrics.numInterventions);
        Assert.Equal(steps + 1, agent.navMetrics.stepsInIntervention);
        var sensor = new VectorSensor();
        agent.intervention.TakeInterventionSnapshot(sensor);
        Vector3 body = agent.NormalizeCoords(agent.intervention.transform.position);
        Assert.Equal(new[] { 1f, body.x, body.y, body.z }, sensor.observations.Take(4));
        Assert.Equal(81, sensor.observations.Count);

        Place(agent, 3f, 0f);
        Player.Frame('.');
        Assert.False(agent.intervention.interventionInPlay);
        Assert.Null(GameObject.Find("InterventionLabel(Clone)"));
        Assert.Equal(steps + 1, agent.navMetrics.stepsInIntervention);
    }
}
