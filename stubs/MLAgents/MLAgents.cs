// Stand-in for the Unity ML-Agents package and its trainer (Unity.MLAgents, .Actuators, .Sensors). No trainer or model
// runs here: each Academy step takes the agent's actions from its Heuristic, as with Behavior Type "Heuristic Only".
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("tests")]

namespace Unity.MLAgents
{
    public class Agent : MonoBehaviour
    {
        public int MaxStep;
        public int CompletedEpisodes { get; private set; }
        public int StepCount { get; private set; }
        private float cumulativeReward;
        private bool episodeBegun;
        private IReadOnlyList<float> observations = new float[0];

        protected virtual void OnEnable()
        {
            Academy.Instance.agents.Add(this);
            Initialize();
        }

        public virtual void Initialize() { }
        public virtual void OnEpisodeBegin() { }
        public virtual void CollectObservations(VectorSensor sensor) { }
        public virtual void OnActionReceived(ActionBuffers actions) { }
        public virtual void Heuristic(in ActionBuffers actionsOut) { }
        public void AddReward(float increment) => cumulativeReward += increment;
        public float GetCumulativeReward() => cumulativeReward;
        public IReadOnlyList<float> GetObservations() => observations;

        public void EndEpisode()
        {
            CompletedEpisodes++;
            StepCount = 0;
            cumulativeReward = 0;
            OnEpisodeBegin();
        }

        internal void Step()
        {
            if (!episodeBegun)
            {
                episodeBegun = true;
                OnEpisodeBegin();
            }
            if (gameObject.destroyed) return;
            var sensor = new VectorSensor();
            CollectObservations(sensor);
            observations = sensor.observations;
            // The heuristic is called on every Academy step and always gets one zeroed discrete
            // branch, while in ML-Agents the branch sizes come from the behaviour parameters and
            // decisions come only when requested.
            var actions = new ActionBuffers(new int[1]);
            Heuristic(in actions);
            OnActionReceived(actions);
            if (!gameObject.destroyed && MaxStep > 0 && ++StepCount >= MaxStep) EndEpisode();
        }
    }

    public class Academy
    {
        private static Academy instance;
        public static Academy Instance => instance ??= new Academy();
        public StatsRecorder StatsRecorder { get; } = new StatsRecorder();
        internal readonly List<Agent> agents = new List<Agent>();

        public void EnvironmentStep()
        {
            agents.RemoveAll(agent => agent.gameObject.destroyed);
            foreach (Agent agent in agents.ToArray()) agent.Step();
        }
    }

    // what the trainer would summarize: the last value of each key, also written to the console
    public class StatsRecorder
    {
        public readonly Dictionary<string, float> stats = new Dictionary<string, float>();

        public void Add(string key, float value)
        {
            // ML-Agents by default averages a key's values over each summary period, while here
            // each Add replaces the last value.
            stats[key] = value;
            Console.WriteLine(key + " " + value);
        }
    }
}

namespace Unity.MLAgents.Sensors
{
    public class VectorSensor
    {
        internal readonly List<float> observations = new List<float>();
        public void AddObservation(bool observation) => observations.Add(observation ? 1 : 0);
        public void AddObservation(Vector3 observation) => observations.AddRange(new[] { observation.x, observation.y, observation.z });
        public void AddObservation(Quaternion observation) => observations.AddRange(new[] { observation.x, observation.y, observation.z, observation.w });
        public void AddObservation(IList<float> observation) => observations.AddRange(observation);

        public void AddOneHotObservation(int observation, int range)
        {
            for (int i = 0; i < range; i++) observations.Add(i == observation ? 1 : 0);
        }
    }
}

namespace Unity.MLAgents.Actuators
{
    public struct ActionSegment<T> where T : struct
    {
        private readonly T[] array;
        public ActionSegment(T[] array) => this.array = array;
        public T this[int index] { get => array[index]; set => array[index] = value; }
    }

    public readonly struct ActionBuffers
    {
        public ActionBuffers(int[] discreteActions) => DiscreteActions = new ActionSegment<int>(discreteActions);
        public ActionSegment<int> DiscreteActions { get; }
    }
}
