/*
 * Locks the Online and Friends buttons with a pale red tint while Photon connects, starting a
 * connection if none exists. Update polls each frame until the client is connected and ready, then
 * unlocks both buttons.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

public class CheckConnectivity : MonoBehaviour
{
    [SerializeField] Button Online, Friends;

    private void OnEnable()
    {
        Online.interactable = Friends.interactable = false;
        var img1 = Online.image;
        var img2 = Friends.image;

        img1.color = img2.color = new Color(1f, 0.75f, 0.75f, 0.75f);
        if (!PhotonNetwork.IsConnected)
            PhotonNetwork.ConnectUsingSettings();
    }

    private void Update()
    {
        if (PhotonNetwork.IsConnectedAndReady)
        {
            Online.interactable = Friends.interactable = true;
            Online.image.color = Friends.image.color = Color.white;
            // Stopping Update ends the polling once it succeeds; enabling the component again runs
            // OnEnable and locks the buttons until the next check.
            enabled = false;
        }
    }
}
