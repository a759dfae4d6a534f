// Stand-in for Valheim's MessageHud: the messages the player would see, printed to the console.
using System;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        Console.WriteLine("[" + type + "] " + Localization.instance.Localize(text));
    }
}
