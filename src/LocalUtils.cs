/*
 * Exposes scene loading, room leaving, scene syncing and game-mode changes as single calls for UI
 * events.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class LocalUtils : MonoBehaviour
{
    public string[] AvailableLevels;
    /// <summary>
    /// Loads the scene directly, without the loading screen.
    /// </summary>
    public void LoadRaw(string name) => SceneManager.LoadScene(name);
    public void Load(string name) => LoadingManager.Instance.Load(name);
    /// <summary>
    /// The random index covers every entry; an empty array throws.
    /// </summary>
    public void LoadRandomLevel() => LoadingManager.Instance.Load(AvailableLevels[Random.Range(0, AvailableLevels.Length)]);

    public void LeaveRoom()
    {
        if (PhotonNetwork.InRoom)
            PhotonNetwork.LeaveRoom();
    }
    public void SetSceneSyncing(bool value) => PhotonNetwork.AutomaticallySyncScene = value;

    /// <summary>
    /// The int is cast without a range check, so it must match a GameMode value.
    /// </summary>
    public void ChangeGameMode(int flagIndex) => GameManager.Mode = (GameMode)flagIndex;
}
