// The Unity player's part, and no more: the build settings, the content of each build index's room (in place of the
// scene files), and the frame loop, one key a frame read from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.MLAgents;
using UnityStandardAssets.Characters.FirstPerson;
using Object = UnityEngine.Object;

public static class Player
{
    // the sim objects of a kitchen, a living room, a bedroom and a bathroom
    static readonly SimObjType[][] roomTypes = {
        new[] { SimObjType.Apple, SimObjType.Bowl, SimObjType.Mug, SimObjType.GarbageCan, SimObjType.SprayBottle, SimObjType.Fridge },
        new[] { SimObjType.Television, SimObjType.Laptop, SimObjType.HousePlant, SimObjType.Vase, SimObjType.Sofa },
        new[] { SimObjType.AlarmClock, SimObjType.BaseballBat, SimObjType.BasketBall, SimObjType.Laptop, SimObjType.Bed },
        new[] { SimObjType.SprayBottle, SimObjType.GarbageCan, SimObjType.HousePlant, SimObjType.Toilet },
    };
    static GlobalInfo globalInfo;

    public static void Main()
    {
        Start();
        for (int c = Console.Read(); c >= 0; c = Console.Read())
        {
            if (c != '\n' && c != '\r' && !Frame((char)c)) return;
        }
    }

    public static void Start()
    {
        SceneManager.buildScenes = new[] { 1, 201, 301, 401 }.SelectMany(first => Enumerable.Range(first, 30)).Select(n => $"Scenes/FloorPlan{n}_physics").ToList();
        SceneManager.sceneBuilder = Build;
        Application.isQuitting = false;
        globalInfo = ScriptableObject.CreateInstance<GlobalInfo>();
        SceneManager.LoadSceneAsync(0);
    }

    // one frame: a pending scene load, the key, one Academy step, the animators; false once the player quits
    public static bool Frame(char key)
    {
        SceneManager.LoadPending();
        if (Application.isQuitting) return false;
        Input.keyDown = Enum.IsDefined(typeof(KeyCode), (int)key) ? (KeyCode)key : null;
        try
        {
            Academy.Instance.EnvironmentStep();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e); // as in Unity, a script's exception is logged and the frame goes on
        }
        foreach (Animator animator in Object.FindObjectsOfType<Animator>()) animator.Update(0.02f);
        return !Application.isQuitting;
    }

    // the room of a build index: its size and object spots seeded by the index, the agent at its centre
    public static void Build(int index)
    {
        var random = new System.Random(index);
        var size = new Vector3(4 + random.Next(4), 3, 4 + random.Next(4));
        var center = new Vector3(size.x / 2, 0.9f, size.z / 2);
        new GameObject("AgentManager").AddComponent<AgentManager>().SceneBounds = new Bounds(new Vector3(center.x, 1.5f, center.z), size);
        foreach (SimObjType type in roomTypes[index / 30])
        {
            var obj = new GameObject(type + "_" + index);
            var sop = obj.AddComponent<SimObjPhysics>();
            sop.Type = type;
            sop.BoundingBox = new GameObject("BoundingBox");
            sop.BoundingBox.transform.SetParent(obj.transform);
            sop.BoundingBox.AddComponent<BoxCollider>().size = new Vector3(1, 1, 1) * (type > SimObjType.Vase ? 1f : 0.3f);
            obj.AddComponent<Rigidbody>();
            do obj.transform.position = new Vector3(0.5f + (float)random.NextDouble() * (size.x - 1), 0.9f, 0.5f + (float)random.NextDouble() * (size.z - 1));
            while (Vector3.Distance(obj.transform.position, center) < 1.5f);
        }
        new GameObject("PhysicsSceneManager").AddComponent<PhysicsSceneManager>();
        new GameObject("DataManager").AddComponent<DataManager>();

        var agentObj = new GameObject("FPSController");
        foreach (string name in new[] { "ColorCam", "DepthCam" })
        {
            var cam = new GameObject(name);
            cam.transform.SetParent(agentObj.transform);
            cam.AddComponent<Camera>().fieldOfView = 90;
        }
        agentObj.transform.position = center;
        agentObj.AddComponent<PhysicsRemoteFPSAgentController>();
        var agent = agentObj.AddComponent<MLAgentsController>();
        agent.globalInfo = globalInfo;
        agent.MaxStep = 500;
        agent.rewardSetup = new Rewards();
        agent.gestureSetup = new GestureSetup();

        // the human model: its joints, the rigged right hand, and blank placeholder clips in every demo list
        var model = new GameObject("GestureModel");
        foreach (string joint in Intervention.trackedJoints) new GameObject(joint).transform.SetParent(model.transform);
        var hand = new GameObject("RiggedHandRight");
        hand.transform.SetParent(GameObject.Find("RightHand").transform);
        foreach (string joint in GesturePlayBack.handJoints) new GameObject(joint).transform.SetParent(hand.transform);
        foreach (GameObject animated in new[] { model, hand })
        {
            Animator animator = animated.AddComponent<Animator>();
            animator.avatar = new Avatar();
            animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { new AnimationClip { name = "HumanoidIdle" } } };
        }
        var intervention = model.AddComponent<Intervention>();
        intervention.humanEmulatorGameObject = model;
        intervention.humanEmulatorHipT = GameObject.Find("Hips").transform;
        intervention.interventionModel = new GameObject("InterventionLabel");
        model.AddComponent<IKControl>();
        foreach (MonoBehaviour script in new MonoBehaviour[] { intervention, model.AddComponent<GesturePlayBack>() })
            foreach (FieldInfo list in script.GetType().GetFields().Where(f => f.FieldType == typeof(List<AnimationClip>)))
                list.SetValue(script, new List<AnimationClip> { new AnimationClip { name = list.Name + "0" }, new AnimationClip { name = list.Name + "1" } });
    }
}
