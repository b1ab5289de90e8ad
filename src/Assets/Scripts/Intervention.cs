using System.Collections.Generic;
using UnityEngine;
using Unity.MLAgents.Sensors;
using System.Linq;

/*
    This script maintains a reference to a list of pre-recorded humanoid motion history, which it can play back as an intervention.
 */

public class Intervention : MonoBehaviour
{
    // describes which joints to check for
    public static string[] trackedJoints = new string[] {
        "Hips", "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg", "LeftFoot", "RightFoot", "Spine", "LeftShoulder", "RightShoulder", "LeftArm", "RightArm", "LeftForeArm", "RightForeArm", "LeftHand", "RightHand", "Neck"
    };

    /* types of interventions */

    // an in-game environment label that appears when an intervention occurs
    public GameObject interventionModel;
    private GameObject activeInterventionGO;

    // pre-recorded motion history in the form of an ".anim" file
    public List<AnimationClip> interventionBodyDemosTrain;
    public List<AnimationClip> interventionBodyDemosTest;
    public List<AnimationClip> interventionHandDemosTrain;
    public List<AnimationClip> interventionHandDemosTest;
    public AnimationClip bodyDemoInPlay;
    public AnimationClip handDemoInPlay;

    // toggles for whether the task requires human intervention during a trial
    public bool interventionInPlay;
    public bool requireIntervention;

    /* trackers and game objects */

    // in-game tools to measure where intervention is during trial
    public GameObject humanEmulatorGameObject;
    private GameObject interventionGameObject;
    public Transform humanEmulatorHipT;
    private Transform interventionHipT;

    // override controllers for applying the motion history to the intervention emulator
    private AnimatorOverrideController bodyOverrideController;
    private AnimatorOverrideController handOverrideController;

    // controllers for animating the intervention
    private RuntimeAnimatorController bodyAnimatorController;
    private RuntimeAnimatorController handAnimatorController;

    private Animator bodyAnimator;
    private Animator handAnimator;

    // background controller 
    private MLAgentsController agent;

    /* intervention data collection */
    private List<Transform> observedGestureTs = new List<Transform>();
    private List<Transform> observedInterventionTs = new List<Transform>();

    // at startup sets reference by instance of an existing controller
    void Awake()
    {
        Transform[] emulatorTs = this.humanEmulatorGameObject.transform.GetComponentsInChildren<Transform>();
        foreach (string j in trackedJoints)
        {
            // First throws if a joint name is missing. The list follows trackedJoints order, which
            // fixes the observation layout.
            observedGestureTs.Add(emulatorTs.First(t => t.name == j));
        }

        // the intervening body is the one this component sits on
        Transform[] ownTs = this.GetComponentsInChildren<Transform>();
        this.observedInterventionTs = trackedJoints.Select(j => ownTs.First(t => t.name == j)).ToList();
        // trackedJoints starts with "Hips", so index 0 is the hip transform.
        this.interventionHipT = this.observedInterventionTs[0];
        this.interventionGameObject = this.gameObject;

        this.bodyAnimator = this.GetComponent<Animator>();
        // Find gives null when no object has this name, and GetComponent on it then throws.
        this.handAnimator = GameObject.Find("RiggedHandRight").GetComponent<Animator>();

        // Each override wraps the controller assigned at Awake, which SetupDemo later restores.
        this.bodyOverrideController = new AnimatorOverrideController(this.bodyAnimator.runtimeAnimatorController);
        this.handOverrideController = new AnimatorOverrideController(this.handAnimator.runtimeAnimatorController);

        this.agent = FindObjectOfType<MLAgentsController>();
    }

    public void SpawnInterventionModel(Vector3 position)
    {
        this.activeInterventionGO = Instantiate(this.interventionModel, position, Quaternion.identity);
    }

    // apply override controllers for animating humanoid with motion histories
    public void SetupDemo(bool useNewGestures, bool noIntervention = false)
    {
        // when intervention is not in progress AND an intervention is required: start an intervention
        if (this.requireIntervention && !this.interventionInPlay)
        {
            if (!noIntervention)
            {
                // change humanoid avatar for driven movement
                this.bodyAnimator.avatar = null;
                this.handAnimator.avatar = null;

                // Save the current controllers before swapping, so the stop branch can restore
                // them. Reversing these steps would save the override controllers instead.
                this.bodyAnimatorController = this.bodyAnimator.runtimeAnimatorController;
                this.handAnimatorController = this.handAnimator.runtimeAnimatorController;

                this.bodyAnimator.runtimeAnimatorController = this.bodyOverrideController;
                this.handAnimator.runtimeAnimatorController = this.handOverrideController;

                List<AnimationClip> bodyDemos = useNewGestures ? this.interventionBodyDemosTest : this.interventionBodyDemosTrain;
                List<AnimationClip> handDemos = useNewGestures ? this.interventionHandDemosTest : this.interventionHandDemosTrain;

                // randomly select motion history to play back as intervention
                int demoIdx = Random.Range(0, bodyDemos.Count);

                this.bodyDemoInPlay = bodyDemos[demoIdx];
                this.handDemoInPlay = handDemos[demoIdx];

                // change animations
                this.bodyOverrideController["HumanoidIdle"] = this.bodyDemoInPlay;
                this.handOverrideController["HumanoidIdle"] = this.handDemoInPlay;

                this.interventionInPlay = true;
                this.SpawnInterventionModel(this.humanEmulatorGameObject.transform.position);
            }

            // These counters run whenever an intervention is required and none is in play, even
            // when noIntervention skips the playback.
            this.agent.navMetrics.numInterventions++;
            // Counts only when the agent has taken at most one stop action.
            this.agent.navMetrics.numInterventions1STOP += this.agent.navMetrics.stopActions > 1 ? 0 : 1;
        }

        // when intervention is in progress AND no intervention is required: stop the intervention
        else if (!this.requireIntervention && this.interventionInPlay && !noIntervention)
        {
            // set controllers back to original
            this.bodyAnimator.runtimeAnimatorController = this.bodyAnimatorController;
            this.handAnimator.runtimeAnimatorController = this.handAnimatorController;

            this.interventionInPlay = false;
            // Removes the label spawned when playback started.
            Destroy(this.activeInterventionGO);
        }
    }

    /* method for logging demo data (currently is added as observation) */ 
    public void TakeGestureSnapshot(VectorSensor sensor)
    {
        sensor.AddObservation(this.agent.NormalizeCoords(this.humanEmulatorGameObject.transform.position));
        sensor.AddObservation(this.agent.NormalizeCoords(this.humanEmulatorHipT.transform.position));

        // 17 joint rotations, 4 values each, 68 values. Any change to this order or count changes
        // the observation size the agent expects.
        foreach (Transform t in this.observedGestureTs)
        {
            sensor.AddObservation(t.rotation);
        }

        sensor.AddObservation(this.agent.NormalizeCoords(this.humanEmulatorGameObject.transform.position - this.agent.transform.position));
        sensor.AddObservation(this.agent.NormalizeCoords(this.humanEmulatorHipT.transform.position - this.agent.transform.position));
    }

    /* method for logging intervention data (currently is added as observation) */ 
    public void TakeInterventionSnapshot(VectorSensor sensor)
    {
        // This flag comes first, so this snapshot holds one more value than the gesture snapshot.
        sensor.AddObservation(this.interventionInPlay);
        sensor.AddObservation(this.agent.NormalizeCoords(this.interventionGameObject.transform.position));
        sensor.AddObservation(this.agent.NormalizeCoords(this.interventionHipT.transform.position));
        
        foreach (Transform t in this.observedInterventionTs)
        {
            sensor.AddObservation(t.rotation);
        }

        sensor.AddObservation(this.agent.NormalizeCoords(this.interventionGameObject.transform.position - this.agent.transform.position));
        sensor.AddObservation(this.agent.NormalizeCoords(this.interventionHipT.transform.position - this.agent.transform.position));
    }
}
