/*
 * Drives one navigation agent through an ML-Agents episode loop in which each episode runs in a
 * freshly loaded scene. Initialize reads command-line flags into the inspector fields and finds
 * scene components. OnEpisodeBegin either sets up a new episode (target choice, extra same-type
 * copies, agent placement, gesture model) or, after a finished episode, logs navMetrics and loads
 * another random scene while destroying this agent. Each step, OnActionReceived updates the
 * intervention state, applies a move, turn or stop, and charges the time penalty. navMetrics and
 * globalInfo carry the state shared by these calls.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using UnityEngine.AI;
using UnityStandardAssets.Characters.FirstPerson;

public class MLAgentsController : Agent
{
    [Header("Agent Action Setup")]
    [Range(0.05f,1f)] public float moveMagnitude = 0.2f; // specific to WalkThors physics settings
    [Range(5f,90f)] public float turnDegrees = 15f; //consistent with baseline
    public float maxStoppingDistance = 1.5f; // this is the default max distance agent can be from the target object at which it is still interactible
    public bool requireStopAction = true; // require agent to output stop action at end of slector
    [Range(1,10)] public int numDuplicates = 3; // default number of target object instances to spawn for navigation

    /// <summary>
    /// Holds the first-episode flag and the running episode count, which decide whether
    /// InitializeAgent restarts the scene, stops inference, or counts the episode.
    /// </summary>
    public GlobalInfo globalInfo;
    /// <summary>
    /// When true, a stop away from the target also ends the episode. Without it, the agent may keep
    /// stopping, and ProcessRewardOnStop counts each stop.
    /// </summary>
    public bool forceRestartAtStop;
    /// <summary>
    /// Collects per-episode counters, distances and scene statistics. OnEpisodeBegin logs and
    /// resets it after each finished episode, and NormalizeCoords reads its scene dimensions.
    /// </summary>
    public NavPerformanceMeasurement navMetrics = new NavPerformanceMeasurement();
    
    // ML_Agents namespace vars
    [Header("Agent Observations")]
    public Camera colorCam;
    public Camera depthCam; 

    [Header("Random Seed")]
    public int randomSeed=-1;

    [Header("Scene Setup")]
    public UnityStandardAssets.Characters.FirstPerson.PhysicsRemoteFPSAgentController physicsController; // physics controller for the agent/raycast for object interact
    public PhysicsSceneManager physicsSceneManager;

    public AgentManager agentManager;

    public bool allowTopView;

    [Header("Target Setup")]
    public bool manualTargetSelection; // default to False already, no need to set false again
    public GameObject targetObj;
    public SimObjPhysics targetSimObjPhysics;
    public SimObjType targetObjType;
    public SimObjPhysics[] sopWithTargetType; // can be multiple duplicates, requires field setup in ObjectsList
    [Header("Rewards Setup")]
    public Rewards rewardSetup;

    [Header("Evaluation Metric Setup")]
    public StatsRecorder statsRecorder;

    // Gesture Playback
    [Header("Gesture Playback")]
    public bool useIK;
    public bool twoHumanPlayers;
    public bool useNewGestures;
    /// <summary>
    /// Angle in degrees between the agent's forward direction and the flat direction to the target
    /// above which CheckInterventionNeed reports that an intervention is needed.
    /// </summary>
    public float interventionAngle = 120f;
    public GestureSetup gestureSetup;
    public GesturePlayBack gesturePlayBack;
    public IKControl iKControl;
    public Intervention intervention;
    /// <summary>
    /// Base folder for WriteToCSV output. ProcessCLIArgs replaces it with the part of the -logFile
    /// path before "results".
    /// </summary>
    [HideInInspector] public string cwd = "/home/Desktop";
    /// <summary>
    /// Result of the intervention check from the latest OnActionReceived. CollectObservations reads
    /// it, so observations reflect the previous step's pose.
    /// </summary>
    private bool interventionNeeded;
    
    // scenes to load for training and inference
    private List<int> sceneList;

    [Header("Player Data")]
    public bool logPlayerData;
    public DataManager dataManager;

    /// <summary>
    /// Set from --train, --val, --test or --play. It selects which build indices --scene-type adds,
    /// and Play turns the step limit off in Initialize.
    /// </summary>
    public Mode mode;
    /// <summary>
    /// Filled in InitializeAgent and shuffled in SetupGesture, where the first entry becomes the
    /// gesture model's spot. Its length is also stored in navMetrics.
    /// </summary>
    private Vector3[] reachablePositions;
    /// <summary>
    /// Run name taken from the segment before "run_logs" in the -logFile path. It prefixes the JSON
    /// file that SaveData writes.
    /// </summary>
    private string runID;

    /// <summary>
    /// When set by --maxepisode, InitializeAgent quits the application once globalInfo.EpisodeCount
    /// reaches inferenceMaxEpisodes.
    /// </summary>
    [Space] public bool useMaxEpisode;
    public int inferenceMaxEpisodes;

    /** Wake() is called before Initialize(). 
     *  Incorporated preprocessing enviorment arguments or performance-guided settings.
     * */
    private void Awake()
    {
        // The default scene pool is every scene in the build settings. ProcessCLIArgs may replace
        // it with --scene-name or --scene-type lists before any scene switch uses it.
        int sceneCount = SceneManager.sceneCountInBuildSettings;
        sceneList = Enumerable.Range(0, sceneCount).ToList();
    }

    // Initialize called when agents are first spawned, or have its own first episodeBegin before OnEpisodeBegin()
    public override void Initialize()
    {
        // The flags must be parsed first, because the seed, the gesture flags, allowTopView and
        // mode read below all come from them.
        ProcessCLIArgs();
        // The seed is applied only when it was given and globalInfo still marks the first episode.
        // Later scene loads continue the same random sequence instead of reseeding.
        if (globalInfo.isFirstEpisode && randomSeed != -1) UnityEngine.Random.InitState(randomSeed); // one seed gives one run

        statsRecorder = Academy.Instance.StatsRecorder;

        // get required structers
        physicsController = GetComponent<PhysicsRemoteFPSAgentController>();
        physicsSceneManager = GameObject.Find("PhysicsSceneManager").GetComponent<PhysicsSceneManager>();
        agentManager = FindObjectOfType<AgentManager>();

        // The controller's visibility range is set equal to the stopping distance, so the stop
        // check and the controller use one reach limit.
        physicsController.maxVisibleDistance = maxStoppingDistance;

        // get gestureSetup
        gestureSetup.useGesture = gestureSetup.useBody || gestureSetup.useHand || gestureSetup.useIntervention;

        colorCam = GameObject.Find("ColorCam").GetComponent<Camera>();
        depthCam = GameObject.Find("DepthCam").GetComponent<Camera>();

        gesturePlayBack = FindObjectOfType<GesturePlayBack>();
        iKControl = FindObjectOfType<IKControl>();
        intervention = FindObjectOfType<Intervention>();
        dataManager = FindObjectOfType<DataManager>();

        // toggle top view as desired
        if (allowTopView)
        {
            physicsController.ToggleMapView();
        }

        // toggle MaxStep based on mode
        if (mode == Mode.Play)
        {
            // In ML-Agents a MaxStep of 0 means no step limit. Because this runs after
            // ProcessCLIArgs, it also overrides any --maxstep value in play mode.
            MaxStep = 0; // turn max step off for play mode
        }

    }

    // see manual stepping https://github.com/Unity-Technologies/ml-agents/blob/release_20_docs/docs/Learning-Environment-Design-Custom-Methods.md#agentsetstatusstatus
    // if navigation performance ring and in the observation sytem is causing problems (e.g. issues during play mode) we can manually control the episode flow
    public override void OnEpisodeBegin()
    {
        // A nonzero count means an episode just ended on this agent instance. Its results are
        // logged, and the agent is replaced by loading a new scene. Otherwise this is the
        // instance's first episode, which needs setting up.
        if (CompletedEpisodes != 0)
        {
            // compute nav metric DTS
            navMetrics.DTS = Mathf.Max(0f, Euclidean2D(transform.position, targetObj.transform.position) - maxStoppingDistance); // minus maxStoppingDistance because we stop within reach, not at the object
            // Write to stats channel
            navMetrics.LogEvaluationMetric(statsRecorder, this);

            // Log player data at the end of evaluation episode
            if (logPlayerData)
            {
                // The false argument writes the collected metrics to the run's JSON file, in
                // contrast to the start-of-episode call in InitializeAgent, which only fills scene
                // statistics.
                SaveData(navMetrics, dataManager, false);
            }

            // Reset NavPerformanceMeasurement
            navMetrics.ResetMeasurement();

            // load scene to get scene variety
            SwitchScene(true);

        }
        else
        {
            // Sets up the episode in place. It may instead trigger a scene switch that destroys
            // this agent.
            InitializeAgent();
        }
    }

    private void InitializeAgent()
    {
        // target object setup
        SelectTargetObj(physicsSceneManager);

        // spawn random object of same kind as target object around the room

        ObjectTypeCount spawnTargetObject = new ObjectTypeCount();
        // Requests numDuplicates instances of the chosen target's type. The call below scatters
        // them through the scene, but not onto the floor.
        spawnTargetObject.objectType = targetObjType.ToString();
        spawnTargetObject.count = numDuplicates;

        // random spawn object with type of target object to block direct path to target
        physicsSceneManager.RandomSpawnRequiredSceneObjects(randomSeed: UnityEngine.Random.Range(0, 10000),
                                                        forceVisible: true,
                                                        numPlacementAttempts: 10,
                                                        allowFloor: true,
                                                        excludeObject: new HashSet<SimObjPhysics>(),
                                                        objectInstanceCounts: new ObjectTypeCount[] { spawnTargetObject },
                                                        excludeReceptacles: new List<SimObjType>() { SimObjType.Floor } // don't populate the floor with the spawned target
                                                        );

        // find target objects
        sopWithTargetType = physicsSceneManager.ObjectIdToSimObjPhysics.Values.Where(obj => obj.Type == this.targetObjType && obj.name != this.targetObj.name).ToArray();

        // Trims the other copies so that numDuplicates - 1 remain beside the target. For example,
        // with numDuplicates 3 and 5 others found, the first 5 - 3 + 1 = 3 are removed, which
        // leaves 2 copies plus the target, 3 in all.
        if (sopWithTargetType.Length > (numDuplicates - 1))
        {
            for (int i = 0; i < sopWithTargetType.Length - numDuplicates + 1; i++)
            {
                // The object is dropped from the scene manager's spawned list before it is
                // destroyed, so later lookups and SaveData's object count do not include it.
                physicsSceneManager.RemoveFromSpawnedObjects(sopWithTargetType[i]);
                Destroy(sopWithTargetType[i].gameObject);
            }
        }

        // randomize agent position
        reachablePositions = physicsController.getReachablePositions(1.0f, 
                                                                    10000, 
                                                                    false);
        // Retries random placement up to 1000 times until the agent is farther than one move
        // beyond stopping range. With the defaults that means more than 1.5 + 0.2 = 1.7 units in
        // the horizontal plane.
        int numAttempts = 0;
        while (numAttempts < 1000)
        {
            physicsController.RandomlyMoveAgent(UnityEngine.Random.Range(0, 10000));
            if (Euclidean2D(transform.position, targetObj.transform.position) > maxStoppingDistance + moveMagnitude)
            {
                break;
            }
            numAttempts++;
        }

        // see if the target object is actually navigatble by sampling shortest path distance
        navMetrics.minPathLength = Geodesic2D(transform.position, transform.rotation, targetSimObjPhysics);

        // skip this episode, retrieve a new object type and position settings
        if (navMetrics.minPathLength == 0 || numAttempts == 1000)
        {
            SwitchScene(true);
            return;
        }

        // The first episode of the whole run is always thrown away after one full setup, so the
        // run restarts in a fresh scene before any episode is counted.
        if (globalInfo.isFirstEpisode)
        {
            // avoid situation where objType is not enough for some scenes (e.g. don't have three Television)
            globalInfo.isFirstEpisode = false;
            SwitchScene(true);
            return;
        }
        else if (useMaxEpisode && globalInfo.EpisodeCount >= inferenceMaxEpisodes)
        {
            // Once the configured number of episodes has been counted, the application quits
            // instead of starting another.
            Application.Quit(); // terminate inference
        }

        // The count rises only for episodes that actually run. SaveData later uses a count of 1 to
        // mark the run's first write.
        globalInfo.EpisodeCount = globalInfo.EpisodeCount + 1;
        physicsSceneManager.SetupScene();
        SetupGesture();
        // Records the scene size, object counts and starting pose into navMetrics. It must come
        // after placement so that startingPos is the agent's real start.
        SaveData(navMetrics, dataManager, true);
    }

    private void SetupGesture()
    {
        // gesture model setup
        if (gestureSetup.useGesture)
        {
            // The four facing angles are shuffled so that the IK model's starting yaw is random
            // before it is turned toward the target.
            float[] facing_to_targets = { 0f, 90f, 180f, 270f };
            // randomize gesture model placements in case agent doesn't perform good but gesture is accurate
            facing_to_targets.Shuffle_();
            // Shuffling the shared reachable list makes element 0 a random reachable spot for the
            // gesture model on every episode.
            reachablePositions.Shuffle_();

            if (useIK)
            {
                // randomly place the gesture model
                iKControl.transform.position = reachablePositions[0] + new Vector3(0f, -0.85f, 0f);
                // The random yaw is set first, then AdjustOrientationTo turns the model relative
                // to the target, and ikActive switches on pointing at targetObj.
                iKControl.transform.rotation = Quaternion.Euler(0f, facing_to_targets[0], 0f); // gameobject adjusted, because of issues with Blender pivot points.
                iKControl.AdjustOrientationTo(targetObj.transform);
                iKControl.target = targetObj.transform;
                iKControl.ikActive = true;
            }
            else
            {
                // randomly place the gesture model
                gesturePlayBack.transform.position = reachablePositions[0] + new Vector3(0f, -0.85f, 0f);
                // The look point uses the model's own height, so the model only turns around the
                // vertical axis toward the target.
                gesturePlayBack.transform.LookAt(new Vector3(targetObj.transform.position.x, gesturePlayBack.transform.position.y, targetObj.transform.position.z));

                if (gestureSetup.useBody || gestureSetup.useHand)
                {
                    // A body or hand demo is chosen only when one of those gesture kinds is
                    // enabled. An intervention-only setup uses the Intervention component instead.
                    gesturePlayBack.SelectDemo(targetObj, useNewGestures);
                }
            }
            
        }
        else
        {
            // Without any gesture kind, the model is hidden for the whole episode.
            GameObject.Find("GestureModel").SetActive(false);
        }
        
    }

    /// <summary>
    /// The order of observations is fixed: the one-hot target type, the body block, the hand block,
    /// the normalized position, the rotation quaternion, and the intervention flag. The model's
    /// input layout depends on it.
    /// </summary>
    public override void CollectObservations(VectorSensor sensor)
    {
        // target Object information
        AddObjectLabelObs(sensor, targetObjType);
        // confirm agent's current pose
        AddGestureObs(sensor, gestureSetup);
        AddAgentPoses(sensor);
        sensor.AddObservation(interventionNeeded && gestureSetup.useIntervention);
    }

    public override void OnActionReceived(ActionBuffers actionBuffers)
    {
        // update navmetrics
        navMetrics.episodeLength++;
        // Counts steps taken before the second stop, so the length is frozen at the point a
        // one-stop rule would have ended the episode.
        navMetrics.episodeLength1STOP += navMetrics.stopActions > 1 ? 0 : 1;


        // map agent actions and corresponding control commands
        interventionNeeded = CheckInterventionNeed(targetObj.transform, transform.position, transform.forward);
        SetupIntervention(interventionNeeded);


        int index = actionBuffers.DiscreteActions[0];
        ServerAction action = new ServerAction();

        switch(index)
        {
            //{0:MoveForward, 1: TurnLeft, 2:TurnRight, 3:Stop}
            case 0:
                action.action = "MoveAhead";
                action.moveMagnitude = moveMagnitude;
                // add collision penalty if there is a collision
                    if (physicsController.CheckIfAgentCanMove(action.moveMagnitude)==false)
                    {
                        AddReward(rewardSetup.collisionPenalty);
                        navMetrics.reward += rewardSetup.collisionPenalty;
                        navMetrics.numCollisions += 1;
                    }
                    else
                    {
                        navMetrics.pathTravelled+= action.moveMagnitude;
                        physicsController.ProcessControlCommand(action);
                    }
                // Forward attempts, whether blocked or not, are counted while the target lies
                // beyond interventionAngle.
                navMetrics.forwardActionsInInterventions += interventionNeeded ? 1 : 0;
                
                break;
            case 1:
                action.action = "RotateLeft";
                action.degrees = turnDegrees;
                physicsController.ProcessControlCommand(action);
                navMetrics.turnActionsInInterventions += interventionNeeded ? 1 : 0;
                
                break;
            case 2:
                action.action = "RotateRight";
                action.degrees = turnDegrees;
                physicsController.ProcessControlCommand(action);
                navMetrics.turnActionsInInterventions += interventionNeeded ? 1 : 0;
               
                break;
            case 3:
                // When requireStopAction is false, a stop action does nothing, and the episode can
                // then end only through the step limit.
                if (requireStopAction)
                {
                    navMetrics.stopActions++;
                    ProcessRewardOnStop(rewardSetup);
                }

                break;

        }

        // Add small penalty every step
        CalculateRewards(rewardSetup);

    }

    public override void Heuristic(in ActionBuffers actionBuffers)
    {

        ActionSegment<int> discreteActions = actionBuffers.DiscreteActions;

        // If no key is pressed, the index stays at 4. The switch in OnActionReceived has no case
        // for 4, so the step only costs the time penalty.
        discreteActions[0] = 4;

        // GetKeyDown fires only on the frame the key goes down. If several keys are pressed in one
        // frame, the last check wins, so S overrides D, A and W.
        if (Input.GetKeyDown(KeyCode.W))
        {
            discreteActions[0] = 0;
        }
        if (Input.GetKeyDown(KeyCode.A))
        {
            discreteActions[0] = 1;
        }
        if (Input.GetKeyDown(KeyCode.D))
        {
            discreteActions[0] = 2;
        }
        if (Input.GetKeyDown(KeyCode.S))
        {
            discreteActions[0] = 3;
        }

    }

    #region Observation Setup
    private void AddAgentPoses(VectorSensor sensor)
    {
        // normalize agent coordinates
        sensor.AddObservation(NormalizeCoords(transform.position)); //coords
        // Adds the raw rotation quaternion, which is four values, without normalization.
        sensor.AddObservation(transform.rotation); //orientation, quaternion
    }

    // One-hot representation of targetObjType
    private void AddObjectLabelObs(VectorSensor sensor, SimObjType type)
    {
        // The SimObjType name is parsed into TargetSimObjType, so the one-hot index is the type's
        // position in that enum, and the vector length is the number of names in it. Enum.Parse
        // throws ArgumentException for a name that TargetSimObjType lacks.
        sensor.AddOneHotObservation((int)Enum.Parse(typeof(TargetSimObjType), type.ToString()), Enum.GetNames(typeof(TargetSimObjType)).Length);
    }

    private void AddGestureObs(VectorSensor sensor, GestureSetup setup)
    {
        
        
        // Body data is taken when body gestures are on, or when interventions are on and one is
        // currently needed.
        if (setup.useBody || (setup.useIntervention && interventionNeeded))
        {
            intervention.TakeGestureSnapshot(sensor);
        }
        else
        {
            // Zero padding of the same size keeps the observation vector length constant whichever
            // gesture sources are active.
            sensor.AddObservation(new float[80]);
        }

        if (setup.useHand || (setup.useIntervention && interventionNeeded))
        {
            gesturePlayBack.TakeGestureHandSnapshot(sensor);
        }
        else
        {
            // The hand block is padded the same way when hand data is not taken.
            sensor.AddObservation(new float[184]);
        }
        
        
    }
    #endregion

    #region Reward Related Helper Functions
    private void CalculateRewards(Rewards rewardSetup)
    {
        AddTimePenalty(rewardSetup);
        
    }

    private void AddTimePenalty(Rewards rewardSetup)
    {
        AddReward(rewardSetup.timePenalty);
        navMetrics.reward += rewardSetup.timePenalty;
    }

    private void ProcessRewardOnStop(Rewards rewardSetup)
    {
        // Only the first stop records the distance to stopping range, so DTS_1STOP describes where
        // a one-stop rule would have ended the episode.
        if(navMetrics.stopActions == 1)
        {// first stoping index to calculate DTS1STOP
            navMetrics.DTS_1STOP = Mathf.Max(0f, Euclidean2D(transform.position, targetObj.transform.position) - maxStoppingDistance);
        }

        // Success requires the target to be visible in the color camera's view frustum within
        // maxStoppingDistance, not only to be nearby.
        if (physicsController.isSimObjVisible(colorCam, targetSimObjPhysics, maxStoppingDistance, GeometryUtility.CalculateFrustumPlanes(colorCam)))
        {
            AddReward(rewardSetup.successReward);
            navMetrics.reward += rewardSetup.successReward;
            // Success on the k-th stop sets every flag whose limit is at least k. For example,
            // succeeding on the 3rd stop sets the 10, 5 and 3 flags but not the 2 and 1 flags.
            if (navMetrics.stopActions <= 10)
                navMetrics.episodeSuccess_10STOP = true;
            if (navMetrics.stopActions <= 5)
                navMetrics.episodeSuccess_5STOP = true;
            if (navMetrics.stopActions <= 3)
                navMetrics.episodeSuccess_3STOP = true;
            if (navMetrics.stopActions <= 2)
                navMetrics.episodeSuccess_2STOP = true;
            if (navMetrics.stopActions <= 1)
            {
                navMetrics.episodeSuccess_1STOP = true;
            }

            navMetrics.episodeSuccess = true;
            navMetrics.successEpisodes++;
            // Ending the episode leads to OnEpisodeBegin, which logs these flags and loads the
            // next scene.
            EndEpisode();
        }
        else
        {
            // A stop out of reach is penalized. The episode goes on unless forceRestartAtStop is
            // set.
            AddReward(rewardSetup.wrongStopPenalty);
            navMetrics.reward += rewardSetup.wrongStopPenalty;
            if (forceRestartAtStop)
            {
                EndEpisode();
            }
            
        }            
    }

    #endregion

    #region Geodesic and Eculidean
    // 2D Manhattan Distance
    public static float Manhattan2D(Vector3 a, Vector3 b)
    {
        // Uses only x and z, so height differences are ignored.
        return Mathf.Abs(a.x - b.x) + Mathf.Abs(a.z - b.z);
    }

    // 2D Euclidean Distance
    public static float Euclidean2D(Vector3 a, Vector3 b)
    {
        // Horizontal distance, ignoring height. For example, points at (0, 5, 0) and (3, 0, 4) are
        // 5 apart.
        return Mathf.Sqrt(Mathf.Pow((a.x - b.x), 2) + Mathf.Pow((a.z - b.z), 2));
    }

    // 2D Geodesic Distance

    private float Geodesic2D(Vector3 initPos, Quaternion initRot, SimObjPhysics targetSOP)
    {
        // Asks the controller for a navmesh path from the start pose to the target.
        NavMeshPath myNavMeshPath = physicsController.GetSimObjectNavMeshTarget(targetSOP, initPos, initRot, 1f, false);

        float totalPathDist = 0;
        // Sums the straight segments between consecutive path corners. With fewer than two corners
        // the loop does not run and the result is 0, which InitializeAgent treats as unreachable.
        for (int i = 0; i < myNavMeshPath.corners.Length - 1; i++)
        {
            totalPathDist += Vector3.Distance(myNavMeshPath.corners[i], myNavMeshPath.corners[i + 1]);
        }

        return totalPathDist;
    }
    #endregion

    #region Target Object Setup
    /** 
     *  A setup wrapper for finding and selecting a target object from the pool of interactable kitchen objects.
     *  Input control manualTargetSelection gives the choice between random selection and manaul selection.
     * */
    public void SelectTargetObj(PhysicsSceneManager sceneManager)
    {
        // Manual selection uses the type from --target-object. Otherwise a random spawned object
        // whose type is in TargetSimObjType is chosen.
        if (manualTargetSelection)
        {
            SelectTargetObjWithType(sceneManager, targetObjType);
        }
        else
        {
            SelectRandomTargetObj(sceneManager);
        }

        // Records the target's type and position once the target is fixed.
        navMetrics.targetObjType = targetObjType.ToString();
        navMetrics.targetPos = targetObj.transform.position;

    }

    // pick a target object type, restart episode if chosen object not in scene
    public void SelectRandomTargetObj(PhysicsSceneManager sceneManager)
    {
        GameObject[] objectArray = sceneManager.SpawnedObjects.ToArray();
        bool keepPossibleTargets = false;

        int numAttempts = 0;
        // Makes up to 100 random draws with replacement. A draw is kept only if its type name is
        // defined in TargetSimObjType, which is also the set the one-hot observation can encode.
        while (numAttempts < 100)
        {
            targetObj = objectArray[UnityEngine.Random.Range(0, objectArray.Length)];
            targetSimObjPhysics = targetObj.GetComponent<SimObjPhysics>();
            targetObjType = targetSimObjPhysics.Type;

            if (!Enum.IsDefined(typeof(TargetSimObjType), targetObjType.ToString()))
            {
                numAttempts++;
                continue;
            }

            keepPossibleTargets = true;
            break;
        }

        // After 100 failed draws, the scene is replaced and this agent is destroyed.
        if (!keepPossibleTargets)
        {
            // reset unityenv to sample a different scene, current run can be included in trial but no data collected
            SwitchScene(true);
        }
    }

    public void SelectTargetObjWithType(PhysicsSceneManager sceneManager, SimObjType objType)
    {
        if (objType==SimObjType.Undefined)
        {
            System.Console.WriteLine("The target object type is not defined!");
            Application.Quit();
        }

        // Takes the first spawned object of the requested type. Which duplicate becomes the target
        // depends on the order of SpawnedObjects.
        foreach(GameObject gameObj in sceneManager.SpawnedObjects){
            if(gameObj.GetComponent<SimObjPhysics>().Type == objType){
                targetObj = gameObj;
                targetSimObjPhysics = gameObj.GetComponent<SimObjPhysics>();
                return;
            }
        }

        // Reports the missing type with the scene name, then requests that the application quit.
        System.Console.WriteLine("Cannot find object with type " + objType.ToString() + " in " + SceneManager.GetActiveScene().name);
        Application.Quit();
    }

    // load a specified or random scene, to provide better scene variety during training.
    public void SwitchScene(bool destroyAgent) {
        // Destroying the agent makes the new scene build its own agent. globalInfo carries the run
        // state across scenes.
        if (destroyAgent)
        {
            GameObject.Destroy(this.gameObject);
        }
        // Picks uniformly from sceneList, which holds build indices. A duplicate entry raises that
        // scene's chance of being picked.
        SceneManager.LoadSceneAsync(sceneList[UnityEngine.Random.Range(0, sceneList.Count)]);
    }

    private void SaveData(NavPerformanceMeasurement data, DataManager manager, bool episodeStart)
    {
        // At episode start, only the scene and target statistics are filled in, and nothing is
        // written. This also provides the dimensions that NormalizeCoords divides by.
        if (episodeStart)
        {
            data.num_rbs = physicsSceneManager.rbsInScene.Count;
            data.num_spawnedobjects = physicsSceneManager.SpawnedObjects.Count;
            data.sceneDimX = agentManager.SceneBounds.size.x;
            data.sceneDimY = agentManager.SceneBounds.size.y;
            data.sceneDimZ = agentManager.SceneBounds.size.z;
            data.num_reachablePos = reachablePositions.Length;
            data.startingPos = transform.position;
            data.targetObjDim = targetSimObjPhysics.BoundingBox.GetComponent<BoxCollider>().size;
            return;
        }
        // Writes the episode's metrics to the run's JSON file. The last argument tells the data
        // manager whether this is the first counted episode.
        manager.WriteToFile(runID + "_data.json", data, globalInfo.EpisodeCount == 1);
    }

    public void SetupIntervention(bool needed)
    {
        // Steps in an intervention state are counted even when interventions are off, so runs with
        // and without gestures report the same measure.
        if(needed)
        {
            if (gestureSetup.useIntervention)
            {
                intervention.requireIntervention = true;
            }
            navMetrics.stepsInIntervention++;
            navMetrics.stepsInIntervention1STOP += navMetrics.stopActions > 1 ? 0 : 1;
        }
        else
        {
            if (gestureSetup.useIntervention)
            {
                intervention.requireIntervention = false;
            }
        }

        // Runs every step. The second argument tells the intervention component that intervention
        // gestures are disabled.
        intervention.SetupDemo(useNewGestures, !gestureSetup.useIntervention);
    }
    #endregion

    public bool CheckInterventionNeed(Transform target, Vector3 currentPos, Vector3 facingNorm)
    {
        // For example, with the default 120, a target directly behind the agent (180) needs an
        // intervention, and one 90 to the side does not.
        if (FacingAngle(target, currentPos, facingNorm) > interventionAngle)
        {
            return true;
        }
        return false;
    }
    private float FacingAngle(Transform target, Vector3 currentPos, Vector3 facingNorm)
    {
        // The height difference is dropped, so the angle is measured in the horizontal plane.
        // Vector3.Angle returns a value from 0 to 180.
        var facingToTarget = new Vector3(target.position.x - currentPos.x, 0, target.position.z - currentPos.z);
        return Vector3.Angle(facingNorm, facingToTarget);
    }

    public Vector3 NormalizeCoords(Vector3 pos)
    {
        // Divides by the scene size recorded at episode start. If any dimension is still 0, the
        // raw position is returned.
        if(navMetrics.sceneDimX * navMetrics.sceneDimY * navMetrics.sceneDimZ!=0) {
            return new Vector3(pos.x / navMetrics.sceneDimX, pos.y / navMetrics.sceneDimY, pos.z / navMetrics.sceneDimZ); //coords
        }
        return pos;
    }

    public void ProcessCLIArgs()
    {
        string[] args = Environment.GetCommandLineArgs();

        Console.WriteLine("Command line arguments passed: " + string.Join(" ", args));
        string targetObject = "";
        // the mode first, so that --scene-type takes that mode's rooms wherever the mode stands
        string modeArg = args.LastOrDefault(arg => arg == "--train" || arg == "--val" || arg == "--test" || arg == "--play");
        if (modeArg != null) mode = (Mode)Enum.Parse(typeof(Mode), modeArg.Substring(2), true);

        for (int commandLineIndex = 0; commandLineIndex < args.Length; ++commandLineIndex)
        {

            // With a single mode flag, this sets the same mode the pre-pass already set.
            if (args[commandLineIndex] == "--train" || args[commandLineIndex] == "--val" || args[commandLineIndex] == "--test" || args[commandLineIndex] == "--play" && commandLineIndex < args.Length - 1)
            {
                switch (args[commandLineIndex])
                {
                    case "--train":
                        mode = Mode.Train;
                        break;

                    case "--val":
                        mode = Mode.Val;
                        break;

                    case "--test":
                        mode = Mode.Test;
                        break;

                    case "--play":
                        mode = Mode.Play;
                        break;
                }
            }

            if (args[commandLineIndex] == "--maxepisode" && commandLineIndex < args.Length - 1)
            {
                useMaxEpisode = true;   
                // Reads the value after the flag as the episode count. A non-number throws
                // FormatException.
                inferenceMaxEpisodes = int.Parse(args[commandLineIndex+1]);
            }

            if(args[commandLineIndex] == "-logFile" && commandLineIndex < args.Length - 1) {
                string relative_path = args[commandLineIndex + 1];
                // Splits the log path into its folders. For example,
                // "a/results/run1/run_logs/Player-0.log" gives runID "run1" and cwd "a".
                string[] names = relative_path.Split('/');
                for (int i = 0; i < names.Length;i++){
                    if (names[i] == "run_logs"){
                        runID = names[i - 1];
                    }
                    if(names[i] == "results") {
                        cwd = string.Join("/", names.Take(i));
                    }
                }
            }

            if (args[commandLineIndex] == "--target-object" && commandLineIndex < args.Length - 1)
            {
                // Switches target selection to manual, and the next argument names the type.
                // Enum.Parse ignores case here, so "apple" and "Apple" match the same member.
                manualTargetSelection = true;
                targetObject = args[commandLineIndex + 1];
                // get the targetObjectType
                try
                {
                    targetObjType = (SimObjType)Enum.Parse(typeof(SimObjType), targetObject, true);
                }
                catch (ArgumentException)
                {
                    Console.WriteLine(targetObject + " is not a valid object type in GesThor.");
                    UnityEngine.Application.Quit();
                }
            }

            // The seed is parsed here and applied in Initialize only on the first episode.
            if (args[commandLineIndex] == "--internal-seed" && commandLineIndex < args.Length - 1){
                try
                {
                    randomSeed = int.Parse(args[commandLineIndex + 1]);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException)
                {
                    Console.WriteLine("Please provide a valid random seed for Unity interval use!");
                    UnityEngine.Application.Quit();
                }
            }

            // performance-oriented curriculum build up
            if (args[commandLineIndex]=="--scene-name" && commandLineIndex < args.Length - 1)
            {
                // Replaces the pool with the build indices of the listed floor plans. For example,
                // "1,2" becomes the indices of Scenes/FloorPlan1_physics and
                // Scenes/FloorPlan2_physics.
                sceneList = args[commandLineIndex + 1].Split(',').Select(name => int.Parse(name)).ToList();
                sceneList = sceneList.Select(index => SceneUtility.GetBuildIndexByScenePath($"Scenes/FloorPlan{index}_physics")).ToList();
            }

            if (args[commandLineIndex]=="--scene-type" && commandLineIndex <args.Length - 1)
            {
                // The pool is cleared, then filled from each requested room type in order. The
                // result depends on whichever of --scene-name or --scene-type comes later.
                sceneList.Clear();

                SceneType[] sceneOptions = args[commandLineIndex + 1].Split(',').Select(name => (SceneType)Enum.Parse(typeof(SceneType), name, true)).ToArray();

                foreach(SceneType priorSceneType in sceneOptions)
                {
                    switch (priorSceneType)
                    {
                        case SceneType.Kitchen:
                            switch (mode)
                            {
                                case Mode.Play:
                                case Mode.Train:
                                    // Train and Play take 20 consecutive build indices per room
                                    // type. Val takes the even indices and Test the odd indices of
                                    // the following ten.
                                    sceneList.AddRange(Enumerable.Range(0, 20));
                                    break;
                                case Mode.Val:
                                    sceneList.AddRange(new int[] { 20, 22, 24, 26, 28 });
                                    break;
                                case Mode.Test:
                                    sceneList.AddRange(new int[] { 21, 23, 25, 27, 29 });
                                    break;

                            }
                            break;
                        case SceneType.LivingRoom:
                            switch (mode)
                            {
                                case Mode.Play:
                                case Mode.Train:
                                    // Enumerable.Range(30, 20) gives build indices 30 through 49.
                                    sceneList.AddRange(Enumerable.Range(30, 20));
                                    break;
                                case Mode.Val:
                                    sceneList.AddRange(new int[] { 50, 52, 54, 56, 58 });
                                    break;
                                case Mode.Test:
                                    sceneList.AddRange(new int[] { 51, 53, 55, 57, 59 });
                                    break;

                            }
                            break;
                        case SceneType.Bedroom:
                            switch (mode)
                            {
                                case Mode.Play:
                                case Mode.Train:
                                    sceneList.AddRange(Enumerable.Range(60, 20));
                                    break;
                                case Mode.Val:
                                    sceneList.AddRange(new int[] { 80, 82, 84, 86, 88 });
                                    break;
                                case Mode.Test:
                                    sceneList.AddRange(new int[] { 81, 83, 85, 87, 89 });
                                    break;

                            }
                            break;
                        case SceneType.Bathroom:
                            switch (mode)
                            {
                                case Mode.Play:
                                case Mode.Train:
                                    sceneList.AddRange(Enumerable.Range(90, 20));
                                    break;
                                case Mode.Val:
                                    sceneList.AddRange(new int[] { 110, 112, 114, 116, 118 });
                                    break;
                                case Mode.Test:
                                    sceneList.AddRange(new int[] { 111, 113, 115, 117, 119 });
                                    break;

                            }
                            break;
                    }
                }

                
            }

            if (args[commandLineIndex] == "--gesture-body") {
                gestureSetup.useBody = true;
            }

            if(args[commandLineIndex] == "--gesture-hand") {
                gestureSetup.useHand = true;
            }

            if (args[commandLineIndex] == "--gesture-intervention")
            {
                gestureSetup.useIntervention = true;
            }

            if (args[commandLineIndex] == "--allow-one-stop") {
                forceRestartAtStop = true;
            }

            if (args[commandLineIndex] == "--logdata") {
                logPlayerData = true;
            }

            if (args[commandLineIndex] == "--wrong-stop-penalty" && commandLineIndex < args.Length - 1)
            {
                // Overrides the wrong-stop penalty. float.Parse uses the current culture's number
                // format.
                rewardSetup.wrongStopPenalty = float.Parse(args[commandLineIndex + 1]);
            }

            if(args[commandLineIndex] == "--maxstep" && commandLineIndex < args.Length -1) {
                // Sets the ML-Agents step limit. Play mode later forces it to 0.
                MaxStep = int.Parse(args[commandLineIndex + 1]);
            }

            if (args[commandLineIndex] == "--num-object-instances" && commandLineIndex < args.Length - 1)
            {
                // The number of target-type instances that InitializeAgent keeps, with the target
                // included.
                numDuplicates = int.Parse(args[commandLineIndex + 1]);
            }

            // visualization only
            if (args[commandLineIndex] == "--topview") {
                allowTopView = true;
            }

            if (args[commandLineIndex] == "--IK") {
                useIK = true;
            }

            if (args[commandLineIndex] == "--twoplayers") {
                twoHumanPlayers = true;
            }

            if (args[commandLineIndex] == "--newgestures") {
                useNewGestures = true;
            }

            if (args[commandLineIndex] == "--intervention-angle")
            {
                // This flag reads the next argument without first checking that one exists.
                interventionAngle = float.Parse(args[commandLineIndex + 1]);
            }
        }

        
    }

    public void WriteToCSV(string filename)
    {
        // Takes the agent's current observation list from ML-Agents.
        var observations = GetObservations();
        // Appends one comma-separated row per call to the file under cwd/data.
        using (StreamWriter sw = File.AppendText(cwd + "/data/" + filename))
        {
            sw.WriteLine(String.Join(",", observations.ToArray()));
        }
    }

}
