using System.IO;
using UnityEngine;

// writes player data, one JSON object a line, to <agent cwd>/data/
public class DataManager : MonoBehaviour
{
    public void WriteToFile(string fileName, NavPerformanceMeasurement data, bool newFile)
    {
        string folder = FindObjectOfType<MLAgentsController>().cwd + "/data/";
        Directory.CreateDirectory(folder);

        string line = JsonUtility.ToJson(data) + "\n";
        if (newFile)
        {
            File.WriteAllText(folder + fileName, line); // the run's first episode starts the file afresh
        }
        else
        {
            File.AppendAllText(folder + fileName, line);
        }
    }
}
