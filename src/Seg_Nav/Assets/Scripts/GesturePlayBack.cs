using System.Collections.Generic;
using UnityEngine;
using Unity.MLAgents.Sensors;

/*
    This script maintains a reference to a list of pre-recorded pointing gestures, which the human model plays back towards the target.
 */

public class GesturePlayBack : MonoBehaviour
{
    // the right hand's joints: the wrist, then each finger from its base to its tip
    public static string[] handJoints = new string[] {
        "R_Wrist", "R_thumb_a", "R_thumb_b", "R_thumb_c", "R_thumb_end",
        "R_index_meta", "R_index_a", "R_index_b", "R_index_c", "R_index_end", "R_middle_meta", "R_middle_a", "R_middle_b", "R_middle_c", "R_middle_end",
        "R_ring_meta", "R_ring_a", "R_ring_b", "R_ring_c", "R_ring_end", "R_pinky_meta", "R_pinky_a", "R_pinky_b", "R_pinky_c", "R_pinky_end"
    };

    // pre-recorded motion history in the form of an ".anim" file
    public List<AnimationClip> gestureBodyDemosTrain;
    public List<AnimationClip> gestureBodyDemosTest;
    public List<AnimationClip> gestureHandDemosTrain;
    public List<AnimationClip> gestureHandDemosTest;
    public AnimationClip bodyDemoInPlay;
    public AnimationClip handDemoInPlay;

    private Transform handT;
    private List<Transform> observedHandTs = new List<Transform>();

    // override controllers for applying the motion history to the human model
    private AnimatorOverrideController bodyOverrideController;
    private AnimatorOverrideController handOverrideController;
    private Animator bodyAnimator;
    private Animator handAnimator;

    private MLAgentsController agent;

    void Awake()
    {
        foreach (string j in handJoints)
        {
            observedHandTs.Add(GameObject.Find(j).transform);
        }

        this.bodyAnimator = this.GetComponent<Animator>();
        this.handAnimator = GameObject.Find("RiggedHandRight").GetComponent<Animator>();
        this.handT = this.handAnimator.transform;

        this.bodyOverrideController = new AnimatorOverrideController(this.bodyAnimator.runtimeAnimatorController);
        this.handOverrideController = new AnimatorOverrideController(this.handAnimator.runtimeAnimatorController);

        this.agent = FindObjectOfType<MLAgentsController>();
    }

    // randomly select a body and hand demo pair, new gestures from the test lists, and play it back
    public void SelectDemo(GameObject target, bool useNewGestures)
    {
        List<AnimationClip> bodyDemos = useNewGestures ? this.gestureBodyDemosTest : this.gestureBodyDemosTrain;
        List<AnimationClip> handDemos = useNewGestures ? this.gestureHandDemosTest : this.gestureHandDemosTrain;
        int demoIdx = Random.Range(0, bodyDemos.Count);

        this.bodyDemoInPlay = bodyDemos[demoIdx];
        this.handDemoInPlay = handDemos[demoIdx];

        this.bodyOverrideController["HumanoidIdle"] = this.bodyDemoInPlay;
        this.handOverrideController["HumanoidIdle"] = this.handDemoInPlay;
        this.bodyAnimator.runtimeAnimatorController = this.bodyOverrideController;
        this.handAnimator.runtimeAnimatorController = this.handOverrideController;
    }

    /* method for logging the hand's gesture, 184 floats (currently is added as observation) */
    public void TakeGestureHandSnapshot(VectorSensor sensor)
    {
        sensor.AddObservation(this.agent.NormalizeCoords(this.handT.position));

        foreach (Transform t in this.observedHandTs)
        {
            sensor.AddObservation(this.agent.NormalizeCoords(t.position));
            sensor.AddObservation(t.rotation);
        }

        sensor.AddObservation(this.agent.NormalizeCoords(this.handT.position - this.agent.transform.position));
        sensor.AddObservation(this.agent.NormalizeCoords(this.observedHandTs[0].position - this.agent.transform.position));
    }
}
