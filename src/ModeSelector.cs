/*
 * On Awake, activates only the object that matches the current game mode. Both online modes share
 * one object; other modes activate nothing.
 */
using UnityEngine;

public class ModeSelector : MonoBehaviour
{
    public GameObject Local, Bot, Online, Tutorial;
    void Awake()
    {
        switch (GameManager.Mode)
        {
            case GameMode.PlayingLocally:
                Local.SetActive(true);
                break;
            case GameMode.PlayingWithBots:
                Bot.SetActive(true);
                break;
            case GameMode.PlayingOnline: 
            case GameMode.PlayingWithFriends:
                Online.SetActive(true);
                break;
            // None is treated as the tutorial.
            case GameMode.None:
                Tutorial.SetActive(true);
                break;
            default:
                break;
        }
    }

}
