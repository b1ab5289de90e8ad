// Stand-in for the AI2-THOR simulator's scripts: a plain room model with no physics engine. The room is a grid of
// 0.25 m cells over AgentManager.SceneBounds; a cell whose centre lies inside a sim object's bounding box is blocked.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

public enum SimObjType
{
    Undefined = 0, Floor,
    AlarmClock, Apple, BaseballBat, BasketBall, Bowl, GarbageCan, HousePlant, Laptop, Mug, SprayBottle, Television, Vase,
    Fridge, Sofa, Bed, Toilet
}

public class SimObjPhysics : MonoBehaviour
{
    public SimObjType Type;
    public GameObject BoundingBox;

    // whether p lies inside the bounding box, seen from above
    internal bool Covers(Vector3 p)
    {
        Vector3 center = BoundingBox.transform.position;
        return new Bounds(center, BoundingBox.GetComponent<BoxCollider>().size).Contains(new Vector3(p.x, center.y, p.z));
    }
}

public class ServerAction
{
    public string action;
    public float moveMagnitude;
    public float degrees;
}

public class ObjectTypeCount
{
    public string objectType;
    public int count;
}

public static class ListExtensions
{
    public static void Shuffle_<T>(this IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}

public class AgentManager : MonoBehaviour
{
    public Bounds SceneBounds;

    // the room as it stands now: whether a point is inside it and in no sim object's box
    internal Func<Vector3, bool> FreeTest()
    {
        Bounds room = SceneBounds;
        SimObjPhysics[] sops = FindObjectsOfType<SimObjPhysics>();
        return p => room.Contains(new Vector3(p.x, room.center.y, p.z)) && !sops.Any(s => s.Covers(p));
    }
}

public class PhysicsSceneManager : MonoBehaviour
{
    public Dictionary<string, SimObjPhysics> ObjectIdToSimObjPhysics = new Dictionary<string, SimObjPhysics>();
    public List<GameObject> SpawnedObjects = new List<GameObject>();
    public List<Rigidbody> rbsInScene = new List<Rigidbody>();
    private int spawnCount;

    private void Awake() => SetupScene();

    public void SetupScene()
    {
        SimObjPhysics[] sops = FindObjectsOfType<SimObjPhysics>();
        ObjectIdToSimObjPhysics = sops.ToDictionary(s => s.name);
        SpawnedObjects = sops.Select(s => s.gameObject).ToList();
        rbsInScene = sops.Select(s => s.GetComponent<Rigidbody>()).Where(rb => rb != null).ToList();
    }

    public void RemoveFromSpawnedObjects(SimObjPhysics sop)
    {
        SpawnedObjects.Remove(sop.gameObject);
        ObjectIdToSimObjPhysics.Remove(sop.name);
    }

    // copies of the first object of each type at free random spots, until the type counts are met
    public bool RandomSpawnRequiredSceneObjects(int randomSeed, bool forceVisible, int numPlacementAttempts, bool allowFloor,
        HashSet<SimObjPhysics> excludeObject, ObjectTypeCount[] objectInstanceCounts, List<SimObjType> excludeReceptacles)
    {
        // Only the seed, the placement attempts and the type counts are used here, and
        // forceVisible, allowFloor, excludeObject and excludeReceptacles are ignored, whereas
        // AI2-THOR uses them to decide which objects and receptacles take part. Copies go to free
        // grid spots at the first instance's height, not onto receptacles.
        var random = new System.Random(randomSeed);
        AgentManager room = FindObjectOfType<AgentManager>();
        Bounds bounds = room.SceneBounds;
        bool placedAll = true;
        foreach (ObjectTypeCount typeCount in objectInstanceCounts)
        {
            SimObjPhysics[] ofType = ObjectIdToSimObjPhysics.Values.Where(s => s.Type.ToString() == typeCount.objectType).ToArray();
            int n = ofType.Length;
            for (; n < typeCount.count && ofType.Length > 0; n++)
            {
                Vector3 spot = default;
                Func<Vector3, bool> isFree = room.FreeTest();
                int attempt = 0;
                while (attempt < numPlacementAttempts && !isFree(spot = new Vector3(
                    bounds.center.x + ((float)random.NextDouble() - 0.5f) * bounds.size.x, ofType[0].transform.position.y,
                    bounds.center.z + ((float)random.NextDouble() - 0.5f) * bounds.size.z)))
                {
                    attempt++;
                }
                if (attempt == numPlacementAttempts) break;
                Instantiate(ofType[0].gameObject, spot, ofType[0].transform.rotation).name = ofType[0].name + "_" + ++spawnCount;
            }
            placedAll &= n >= typeCount.count;
        }
        SetupScene();
        return placedAll;
    }
}

namespace UnityStandardAssets.Characters.FirstPerson
{
    public class PhysicsRemoteFPSAgentController : MonoBehaviour
    {
        public float maxVisibleDistance = 1.5f;
        public bool isMapView;
        private const float gridSize = 0.25f;

        private Bounds room;
        private Func<Vector3, bool> isFree;

        private void ReadRoom()
        {
            AgentManager agentManager = FindObjectOfType<AgentManager>();
            room = agentManager.SceneBounds;
            isFree = agentManager.FreeTest();
        }

        private (int x, int z) Cell(Vector3 p, float size) =>
            ((int)Math.Floor((p.x - room.center.x + room.size.x / 2) / size), (int)Math.Floor((p.z - room.center.z + room.size.z / 2) / size));

        private Vector3 Center((int x, int z) cell, float size) =>
            new Vector3(room.center.x - room.size.x / 2 + (cell.x + 0.5f) * size, transform.position.y, room.center.z - room.size.z / 2 + (cell.z + 0.5f) * size);

        // the free cells reached from the start's cell in 4-neighbour steps, each with the cell it was reached from
        private Dictionary<(int x, int z), (int x, int z)> Search(Vector3 start, float size, int maxStepCount)
        {
            ReadRoom();
            var first = Cell(start, size);
            var from = new Dictionary<(int x, int z), (int x, int z)>();
            var queue = new Queue<(int x, int z)>();
            if (!isFree(Center(first, size))) return from;
            from[first] = first;
            queue.Enqueue(first);
            while (queue.Count > 0 && from.Count < maxStepCount)
            {
                var c = queue.Dequeue();
                foreach (var n in new[] { (c.x + 1, c.z), (c.x - 1, c.z), (c.x, c.z + 1), (c.x, c.z - 1) })
                {
                    if (!from.ContainsKey(n) && isFree(Center(n, size)))
                    {
                        from[n] = c;
                        queue.Enqueue(n);
                    }
                }
            }
            return from;
        }

        public Vector3[] getReachablePositions(float gridMultiplier, int maxStepCount, bool visualize) =>
            Search(transform.position, gridSize * gridMultiplier, maxStepCount).Keys.Select(c => Center(c, gridSize * gridMultiplier)).ToArray();

        // a random reachable cell, facing a random multiple of 90 degrees
        public void RandomlyMoveAgent(int seed)
        {
            var random = new System.Random(seed);
            Vector3[] cells = getReachablePositions(1f, 10000, false);
            transform.position = cells[random.Next(cells.Length)];
            transform.rotation = Quaternion.Euler(0, 90 * random.Next(4), 0);
        }

        public bool CheckIfAgentCanMove(float moveMagnitude)
        {
            ReadRoom();
            return isFree(transform.position + transform.forward * moveMagnitude);
        }

        public void ProcessControlCommand(ServerAction action)
        {
            switch (action.action)
            {
                // MoveAhead here moves by moveMagnitude with no collision check, and any other
                // action name is ignored, whereas AI2-THOR checks the move against the scene's
                // colliders and fails an action that is blocked or unknown.
                case "MoveAhead":
                    transform.position = transform.position + transform.forward * action.moveMagnitude;
                    break;
                case "RotateLeft":
                    transform.rotation = transform.rotation * Quaternion.Euler(0, -action.degrees, 0);
                    break;
                case "RotateRight":
                    transform.rotation = transform.rotation * Quaternion.Euler(0, action.degrees, 0);
                    break;
            }
        }

        // within maxDistance of the camera and inside its view; nothing occludes here
        public bool isSimObjVisible(Camera camera, SimObjPhysics sop, float maxDistance, Plane[] planes) =>
            Vector3.Distance(camera.transform.position, sop.transform.position) <= maxDistance
            && planes.All(plane => plane.GetDistanceToPoint(sop.transform.position) >= 0);

        // the shortest grid path to the free cell nearest the object; no corners when that cell can't be reached
        public NavMeshPath GetSimObjectNavMeshTarget(SimObjPhysics sop, Vector3 initialPosition, Quaternion initialRotation, float allowedError, bool visualize)
        {
            // allowedError, initialRotation and visualize are unused here. The path comes from a
            // breadth-first search over 0.25 m grid cell centres, not from a NavMesh, so its
            // corners are every cell on the way, not just the turns.
            var from = Search(initialPosition, gridSize, int.MaxValue);
            var cells = from x in Enumerable.Range(0, (int)(room.size.x / gridSize)) from z in Enumerable.Range(0, (int)(room.size.z / gridSize)) select (x, z);
            var target = new Vector3(sop.transform.position.x, transform.position.y, sop.transform.position.z);
            var goal = cells.Where(c => isFree(Center(c, gridSize))).OrderBy(c => Vector3.Distance(Center(c, gridSize), target)).First();
            var path = new NavMeshPath();
            if (!from.ContainsKey(goal)) return path;
            var corners = new List<Vector3> { Center(goal, gridSize) };
            for (var c = goal; from[c] != c; c = from[c]) corners.Insert(0, Center(from[c], gridSize));
            path.corners = corners.ToArray();
            return path;
        }

        public void ToggleMapView() => isMapView = !isMapView;
    }
}
