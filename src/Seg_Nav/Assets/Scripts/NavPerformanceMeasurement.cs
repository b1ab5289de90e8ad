/*
 * Gathers one episode's measures in public fields, so that JsonUtility can write them as a single
 * JSON object and reflection can reset them as a set. LogEvaluationMetric sends a subset of them
 * to the given StatsRecorder. ResetMeasurement puts every field back to the value a new instance
 * starts with, which here is each type's default: 0, false, null or a zero vector.
 */
using System;
using System.Reflection;
using UnityEngine;
using Unity.MLAgents;

// the measures of one episode, for the trainer's stats and the player data
[Serializable]
public class NavPerformanceMeasurement
{
    // scene and target
    public string targetObjType;
    public Vector3 targetPos;
    public Vector3 targetObjDim;
    public Vector3 startingPos;
    public float sceneDimX;
    public float sceneDimY;
    public float sceneDimZ;
    public int num_rbs;
    public int num_spawnedobjects;
    public int num_reachablePos;

    // navigation
    public float minPathLength;
    public float pathTravelled;
    public float DTS;
    public float DTS_1STOP;
    public float reward;
    public int episodeLength;
    public int episodeLength1STOP;
    public int stopActions;
    public int numCollisions;
    public int successEpisodes;
    public bool episodeSuccess;
    public bool episodeSuccess_1STOP;
    public bool episodeSuccess_2STOP;
    public bool episodeSuccess_3STOP;
    public bool episodeSuccess_5STOP;
    public bool episodeSuccess_10STOP;

    // interventions
    public int numInterventions;
    public int numInterventions1STOP;
    public int stepsInIntervention;
    public int stepsInIntervention1STOP;
    public int forwardActionsInInterventions;
    public int turnActionsInInterventions;

    public void LogEvaluationMetric(StatsRecorder statsRecorder, MLAgentsController agent)
    {
        // Every key starts with the agent's mode and a slash, so each mode reports apart, such as
        // Train/Success for a mode of Train.
        string mode = agent.mode + "/";
        statsRecorder.Add(mode + "Success", this.episodeSuccess ? 1f : 0f);
        // SPL counts a success as minPathLength over the longer of pathTravelled and
        // minPathLength, and a failure as 0: a success with a minimum of 3 and 4 travelled gives
        // 0.75, and a path shorter than the minimum is capped at 1.
        statsRecorder.Add(mode + "SPL", (this.episodeSuccess ? this.minPathLength : 0f) / Mathf.Max(this.pathTravelled, this.minPathLength));
        statsRecorder.Add(mode + "DTS", this.DTS);
        statsRecorder.Add(mode + "DTS_1STOP", this.DTS_1STOP);
        statsRecorder.Add(mode + "Success_1STOP", this.episodeSuccess_1STOP ? 1f : 0f);
        statsRecorder.Add(mode + "Success_2STOP", this.episodeSuccess_2STOP ? 1f : 0f);
        statsRecorder.Add(mode + "Success_3STOP", this.episodeSuccess_3STOP ? 1f : 0f);
        statsRecorder.Add(mode + "Success_5STOP", this.episodeSuccess_5STOP ? 1f : 0f);
        statsRecorder.Add(mode + "Success_10STOP", this.episodeSuccess_10STOP ? 1f : 0f);
        statsRecorder.Add(mode + "EpisodeLength", this.episodeLength);
        statsRecorder.Add(mode + "EpisodeLength_1STOP", this.episodeLength1STOP);
        statsRecorder.Add(mode + "Collisions", this.numCollisions);
        statsRecorder.Add(mode + "PathTravelled", this.pathTravelled);
        statsRecorder.Add(mode + "Reward", this.reward);
        statsRecorder.Add(mode + "Interventions", this.numInterventions);
        statsRecorder.Add(mode + "StepsInIntervention", this.stepsInIntervention);
    }

    // every field back to its start value
    public void ResetMeasurement()
    {
        // Values are read off a new instance, so a field that later gets an initializer still
        // resets to that value without changes here.
        NavPerformanceMeasurement start = new NavPerformanceMeasurement();
        foreach (FieldInfo field in typeof(NavPerformanceMeasurement).GetFields())
        {
            field.SetValue(this, field.GetValue(start));
        }
    }
}
