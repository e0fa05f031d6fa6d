// The start: does the host's part for the scripts. It builds in code the scene that they are made for,
// with the fields set as a scene file would hold them, runs it on the Unity engine stand-in (stubs/UnityEngine/)
// and prints what a user sees. The scripts' Debug lines go to standard error, as to Unity's Console.
using System;
using System.Collections.Generic;
using System.Linq;
using DALDARIO.UI;
using UnityEngine;
using UnityEngine.UI;

var scene = new ExampleScene();
scene.Play();
string seen = null;
// Prints the state right after loading, before any input.
Show(true);

Console.WriteLine("> press the chat button");
EngineHost.Press(scene.ChatButton);
Show(false);
// Steps the clock a quarter second at a time until every message shows. The example's delays add
// up to 4.5 s, so about 18 steps. The 30 s cap ends the loop should the sequence never finish.
while (!scene.Messages.All(m => m.activeInHierarchy) && Time.time < 30f)
{
    EngineHost.Step(0.25f);
    Show(false);
}

// While the chat is open the chat button is not interactable, so the first of these presses
// changes nothing.
foreach ((string action, Button button) in new[] { ("the chat button", scene.ChatButton), ("close", scene.CloseButton), ("reset", scene.ResetButton) })
{
    Console.WriteLine($"> press {action}");
    EngineHost.Press(button);
    EngineHost.Step(0.25f);
    Show(true);
}

// One line of what a user sees: always, or only when it changed
void Show(bool always)
{
    string now = scene.Describe();
    // The assignment inside the string keeps the printed line in seen for the next comparison.
    if (always || now != seen) Console.WriteLine($"t={Time.time:0.00}s  {seen = now}");
}

/// <summary>The scene that the scripts are made for, built as a scene file would hold it, not yet active.</summary>
public class ExampleScene
{
    public readonly GameObject Canvas = new GameObject("Canvas");
    public readonly GameObject SideDoorPanel, DefaultChild, SecondChild, AgentChat;
    public readonly Button ChatButton, CloseButton, ResetButton;
    public readonly ChatPanelController ChatPanel;
    public readonly ChatSequenceController Sequence;
    public readonly List<GameObject> Messages = new List<GameObject>();

    public ExampleScene()
    {
        // Nothing wakes before every field is set, as when a scene loads
        Canvas.SetActive(false);

        SideDoorPanel = Child("SideDoorPanel", Canvas);
        DefaultChild = Child("DefaultChild", SideDoorPanel);
        SecondChild = Child("SecondChild", SideDoorPanel);
        // Starts hidden so that the panel first shows its default child.
        SecondChild.SetActive(false);
        SideDoorPanel.AddComponent<PanelBinder>().Bindings.Add(new PanelBinder.Binding { panelRoot = SideDoorPanel, defaultChild = DefaultChild, secondChild = SecondChild });

        ChatButton = Child("ChatButton", Canvas).AddComponent<Button>();

        AgentChat = Child("AgentChat", Canvas);
        Sequence = AgentChat.AddComponent<ChatSequenceController>();
        foreach (string text in new[] { "Hi, I am your agent.", "Let me look at the side door...", "Found it: it was locked.", "The side door is open now." })
        {
            Messages.Add(Child(text, AgentChat));
        }
        Sequence.perMessageDelaySeconds = new List<float> { 0f, 1.5f, 1f, 2f };

        ChatPanel = Canvas.AddComponent<ChatPanelController>();
        ChatPanel.chatButton = ChatButton;
        ChatPanel.chatSequenceObject = AgentChat;
        ChatPanel.panelRootForChildSwitching = SideDoorPanel;

        // Persistent OnClick entries, as the scene's buttons hold them
        CloseButton = Child("CloseButton", Canvas).AddComponent<Button>();
        CloseButton.onClick.AddListener(ChatPanel.OnCloseChatButtonPressed);
        ResetButton = Child("ResetButton", Canvas).AddComponent<Button>();
        ResetButton.onClick.AddListener(ChatPanel.OnResetChatButtonPressed);
    }

    public static GameObject Child(string name, GameObject parent)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    /// <summary>Loads the scene: Awake and OnEnable, then the first frame with its Start calls.</summary>
    public void Play()
    {
        Canvas.SetActive(true);
        // A zero step runs the pending Start calls without moving the clock, so the run begins at
        // t=0.
        EngineHost.Step(0f);
    }

    public string Describe()
    {
        string shown = string.Join(" | ", Messages.Where(m => m.activeInHierarchy).Select(m => m.name));
        // If both children were active, DefaultChild would be named.
        string panelChild = DefaultChild.activeSelf ? "DefaultChild" : SecondChild.activeSelf ? "SecondChild" : "none";
        return $"chat: {(AgentChat.activeSelf ? "open" : "closed")}  messages: [{shown}]  SideDoorPanel shows: {panelChild}  chat button: {(ChatButton.interactable ? "interactable" : "not interactable")}";
    }
}
