/*
 * On the master client only, a marble entering this trigger is deactivated on every client through
 * its SetMarbleActive RPC.
 */
using UnityEngine;
using UnityEngine.UI;
using Photon.Pun;
public class Hole : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        // The master check keeps each entry from sending duplicate RPCs from every client.
        if (other.TryGetComponent(out Marble m) && PhotonNetwork.IsMasterClient)
        {
            m.photonView.RPC("SetMarbleActive", RpcTarget.All, false);
        }
    }
}
