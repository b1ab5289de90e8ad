using System;

// what the run is for, chosen on the command line
public enum Mode { Train, Val, Test, Play }

// room types of the AI2-THOR floor plans
public enum SceneType { Kitchen, LivingRoom, Bedroom, Bathroom }

// object types that can be navigation targets, in the order of their one-hot observation
public enum TargetSimObjType { AlarmClock, Apple, BaseballBat, BasketBall, Bowl, GarbageCan, HousePlant, Laptop, Mug, SprayBottle, Television, Vase }

[Serializable]
public class Rewards
{
    public float timePenalty = -0.01f; // every step
    public float collisionPenalty = -0.05f; // a move ahead that is blocked
    public float successReward = 10f; // a stop with the target in view and within reach
    public float wrongStopPenalty = -0.5f; // any other stop
}

[Serializable]
public class GestureSetup
{
    public bool useBody;
    public bool useHand;
    public bool useIntervention;
    public bool useGesture; // any of the above
}
