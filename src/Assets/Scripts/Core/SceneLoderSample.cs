/*
 * Loads the named scene via SceneManager, replacing the loaded scenes.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
public class SceneLoderSample : MonoBehaviour
{
    public void LoadScene(string scene)
    {
        SceneManager.LoadScene(scene);
    }
}
