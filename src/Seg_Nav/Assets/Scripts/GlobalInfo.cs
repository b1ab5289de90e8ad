using UnityEngine;

// one asset given to every scene's agent, so that it outlives scene loads
public class GlobalInfo : ScriptableObject
{
    public bool isFirstEpisode = true;
    public int EpisodeCount;
}
