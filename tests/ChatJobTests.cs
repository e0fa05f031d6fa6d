using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The scripts keep static state (IsAnyChatActive, the enabled PanelBinders) and the stand-in one clock
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DALDARIO.UI.Tests
{
    /// <summary>
    /// The jobs of ../shared/JOBS.md, through the real scripts in the example's scene on the Unity engine stand-in.
    /// The example's delays: message 0 at once, then 1.5 s, 1 s and 2 s before messages 1, 2 and 3.
    /// </summary>
    public class ChatJobTests : IDisposable
    {
        private readonly List<ExampleScene> _scenes = new List<ExampleScene>();
        private readonly StringWriter _log = new StringWriter();

        public ChatJobTests()
        {
            // Debug writes to standard error, so this writer collects every Log, Warning and Error
            // line of the test. The redirect is process-wide, which the assembly's serial run
            // keeps from mixing tests.
            Console.SetError(_log);
        }

        public void Dispose()
        {
            foreach (ExampleScene scene in _scenes)
            {
                scene.ChatPanel.ResetChat();
                scene.Canvas.SetActive(false);
            }
        }

        private ExampleScene Play(Action<ExampleScene> setup = null)
        {
            var scene = new ExampleScene();
            // The setup runs while the Canvas is still inactive, so its changes are in place
            // before Awake, OnEnable and Start, as values from a scene file would be.
            setup?.Invoke(scene);
            _scenes.Add(scene);
            scene.Play();
            return scene;
        }

        private static void Wait(float seconds)
        {
            // One 0.25 s Step per started quarter, so Wait(1.25f) is five Steps; every wait here
            // is a multiple of 0.25, which adds up exactly in float.
            for (float waited = 0f; waited < seconds; waited += 0.25f)
            {
                EngineHost.Step(0.25f);
            }
        }

        /// <summary>
        /// Counts activeInHierarchy, so a message whose own flag is on still counts 0 while
        /// AgentChat is closed.
        /// </summary>
        private static int Shown(ExampleScene scene) => scene.Messages.Count(m => m.activeInHierarchy);

        private static void AssertPanelShowsSecond(ExampleScene scene, bool second)
        {
            Assert.Equal(!second, scene.DefaultChild.activeSelf);
            Assert.Equal(second, scene.SecondChild.activeSelf);
        }

        private static void AssertClosed(ExampleScene scene)
        {
            Assert.False(scene.AgentChat.activeSelf);
            Assert.False(ChatPanelController.IsAnyChatActive);
            Assert.True(scene.ChatButton.interactable);
        }

        [Fact]
        public void Job01_PressOnChatButtonOpensChat()
        {
            ExampleScene scene = Play();
            Assert.False(scene.AgentChat.activeSelf);

            EngineHost.Press(scene.ChatButton);

            Assert.True(scene.AgentChat.activeSelf);
            Assert.True(ChatPanelController.IsAnyChatActive);
            Assert.False(scene.ChatButton.interactable);
        }

        [Fact]
        public void Job02_MessagesAppearOneAfterAnotherAfterTheirDelays()
        {
            // Index 0 is forced to 0 at run time (job 13's rule), whatever the list holds
            ExampleScene scene = Play(s => s.Sequence.perMessageDelaySeconds[0] = 3f);
            EngineHost.Press(scene.ChatButton);
            Assert.Equal(1, Shown(scene));
            Assert.True(scene.Sequence.IsRunning);

            Wait(1.25f);
            Assert.Equal(1, Shown(scene));
            Wait(0.25f);
            Assert.Equal(2, Shown(scene));
            Wait(1f);
            Assert.Equal(3, Shown(scene));
            Wait(2f);
            Assert.Equal(4, Shown(scene));
            Assert.False(scene.Sequence.IsRunning);
        }

        [Fact]
        public void Job03_BetweenMessagesWaitsDelayIAfterMessageI()
        {
            ExampleScene scene = Play(s =>
            {
                s.Sequence.delayMapping = ChatSequenceController.DelayMappingMode.BetweenMessages;
                // Between messages, delay i follows message i: message 1 at 1 s, message 2 at 1 +
                // 2 = 3 s (still two at 2.75 s), message 3 at 3.5 s; the last entry is never
                // waited.
                s.Sequence.perMessageDelaySeconds = new List<float> { 1f, 2f, 0.5f, 0f };
            });
            EngineHost.Press(scene.ChatButton);
            Assert.Equal(1, Shown(scene));

            Wait(1f);
            Assert.Equal(2, Shown(scene));
            Wait(1.75f);
            Assert.Equal(2, Shown(scene));
            Wait(0.25f);
            Assert.Equal(3, Shown(scene));
            Wait(0.5f);
            Assert.Equal(4, Shown(scene));
        }

        [Fact]
        public void Job04_ResumeAfterPauseWaitsFullDelayOfFirstHiddenMessage()
        {
            ExampleScene scene = Play(s => s.Sequence.restartOnEnable = false);
            EngineHost.Press(scene.ChatButton);
            // Message 2 was due at 2.5 s; closing at 2 s and reopening must wait its whole 1 s
            // again, not the 0.5 s that was left, hence still two at 0.75 s and three at 1 s.
            Wait(2f); // two shown, half of message 2's second gone
            scene.ChatPanel.CloseChatSequence();
            Wait(3f);

            scene.ChatPanel.StartChatSequence();
            Assert.Equal(2, Shown(scene));
            Wait(0.75f);
            Assert.Equal(2, Shown(scene));
            Wait(0.25f);
            Assert.Equal(3, Shown(scene));
        }

        [Fact]
        public void Job04_RestartOnEnableHidesAllAndStartsOver()
        {
            ExampleScene scene = Play();
            EngineHost.Press(scene.ChatButton);
            Wait(2.5f);
            Assert.Equal(3, Shown(scene));
            scene.ChatPanel.CloseChatSequence();

            scene.ChatPanel.StartChatSequence();
            Assert.Equal(1, Shown(scene));
            Wait(1.5f);
            Assert.Equal(2, Shown(scene));
        }

        [Fact]
        public void Job05_PanelSwitchesToSecondChildWhenLastMessageIsShown()
        {
            ExampleScene scene = Play();
            int completed = 0;
            scene.Sequence.onSequenceCompleted.AddListener(() => completed++);
            EngineHost.Press(scene.ChatButton);

            // The last message is due at 4.5 s, so at 4.25 s the panel is still on its default
            // child and the completion listener has not run.
            Wait(4.25f);
            AssertPanelShowsSecond(scene, false);
            Assert.Equal(0, completed);
            Wait(0.25f);
            AssertPanelShowsSecond(scene, true);
            Assert.Equal(1, completed);
        }

        [Fact]
        public void Job06_AutoHideClosesChatAfterDelay()
        {
            ExampleScene scene = Play(s =>
            {
                s.ChatPanel.autoHideChatAfterSequence = true;
                s.ChatPanel.autoHideDelay = 1f;
            });
            EngineHost.Press(scene.ChatButton);
            // Completion at 4.5 s plus the 1 s autoHideDelay closes the chat at 5.5 s, so it must
            // still be open one step earlier.
            Wait(5.25f);
            Assert.True(scene.AgentChat.activeSelf);

            Wait(0.25f);
            AssertClosed(scene);
        }

        [Fact]
        public void Job07_CloseHidesChatAndReturnsPanelToDefaultChild()
        {
            ExampleScene scene = Play();
            EngineHost.Press(scene.ChatButton);
            Wait(4.5f);
            AssertPanelShowsSecond(scene, true);

            EngineHost.Press(scene.CloseButton);

            AssertClosed(scene);
            AssertPanelShowsSecond(scene, false);
        }

        [Fact]
        public void Job08_ResetStopsSequenceAndRestoresStart()
        {
            ExampleScene scene = Play();
            EngineHost.Press(scene.ChatButton);
            Wait(2f);

            // Pressed at 2 s, with the sequence still running, so the reset has to stop it and
            // hide the two shown messages.
            EngineHost.Press(scene.ResetButton);

            AssertClosed(scene);
            Assert.False(scene.Sequence.IsRunning);
            Assert.DoesNotContain(scene.Messages, m => m.activeSelf);
            AssertPanelShowsSecond(scene, false);
        }

        [Fact]
        public void Job09_ResetOnlyPanelStatesLeavesChatAsItIs()
        {
            ExampleScene scene = Play();
            EngineHost.Press(scene.ChatButton);
            Wait(4.5f);

            // Only the side-door panel goes back to default: all four messages stay shown and the
            // chat button stays blocked, because the chat is still open.
            scene.ChatPanel.ResetOnlyPanelStates();

            AssertPanelShowsSecond(scene, false);
            Assert.Equal(4, Shown(scene));
            Assert.False(scene.ChatButton.interactable);
        }

        [Fact]
        public void Job10_ResetToDefaultButtonResetsPanel()
        {
            Button resetToDefault = null;
            // The extra button is built in setup so it exists before the sequence controller
            // wakes; the press below expects it to reset the panel.
            ExampleScene scene = Play(s => s.Sequence.resetToDefaultButton = resetToDefault = ExampleScene.Child("ResetToDefault", s.Canvas).AddComponent<Button>());
            EngineHost.Press(scene.ChatButton);
            Wait(4.5f);

            EngineHost.Press(resetToDefault);
            AssertPanelShowsSecond(scene, false);

            PanelBinder.SetPanelChildView(scene.SideDoorPanel, PanelBinder.PanelChildView.Second);
            // With resetToDefaultButton assigned, TriggerResetButton is expected to reset only the
            // panel and leave the chat open, unlike the full reset without that button.
            scene.ChatPanel.TriggerResetButton();
            AssertPanelShowsSecond(scene, false);
            Assert.True(scene.AgentChat.activeSelf);
        }

        [Fact]
        public void Job11_PanelBinderShowsAskedChildAndHidesOther()
        {
            ExampleScene scene = Play();

            PanelBinder.SetPanelChildView(scene.SideDoorPanel, PanelBinder.PanelChildView.Second);
            AssertPanelShowsSecond(scene, true);

            PanelBinder.ResetPanelToDefault(scene.SideDoorPanel);
            AssertPanelShowsSecond(scene, false);
        }

        [Fact]
        public void Job12_MistakesAreLoggedAndHarmless()
        {
            GameObject plain = null;
            // An object with no ChatSequenceController is expected to be reported at play time,
            // and a press to leave the chat button usable and no chat active.
            ExampleScene withoutController = Play(s => s.ChatPanel.chatSequenceObject = plain = ExampleScene.Child("Plain", s.Canvas));
            Assert.Contains("[Error] ChatPanelController: Das zugewiesene chatSequenceObject 'Plain' hat keinen ChatSequenceController!", _log.ToString());
            EngineHost.Press(withoutController.ChatButton);
            Assert.True(withoutController.ChatButton.interactable);
            Assert.False(ChatPanelController.IsAnyChatActive);

            ExampleScene withoutObject = Play(s => s.ChatPanel.chatSequenceObject = null);
            EngineHost.Press(withoutObject.ChatButton);
            Assert.True(withoutObject.ChatButton.interactable);
            Assert.False(ChatPanelController.IsAnyChatActive);

            Play(s => s.ChatPanel.chatButton = null);
            Assert.Contains("[Error] ChatPanelController: Kein Button zugewiesen!", _log.ToString());

            // Detaching the messages before play leaves the sequence with none; after 5 s the chat
            // stays open and the panel never switches.
            ExampleScene empty = Play(s => s.Messages.ForEach(m => m.transform.SetParent(null)));
            EngineHost.Press(empty.ChatButton);
            Wait(5f);
            Assert.Empty(empty.Sequence.messages);
            Assert.True(empty.AgentChat.activeSelf);
            AssertPanelShowsSecond(empty, false);
        }

        [Fact]
        public void Resume_WithEveryMessageShown_CompletesAtOnce()
        {
            ExampleScene scene = Play(s => s.Sequence.restartOnEnable = false);
            int completed = 0;
            scene.Sequence.onSequenceCompleted.AddListener(() => completed++);
            EngineHost.Press(scene.ChatButton);
            Wait(4.5f);
            EngineHost.Press(scene.CloseButton);
            AssertPanelShowsSecond(scene, false);

            // Every message is still shown after the close, so reopening is expected to complete
            // at once: completion runs a second time and the panel returns to its second child.
            scene.ChatPanel.StartChatSequence();

            Assert.Equal(4, Shown(scene));
            Assert.Equal(2, completed);
            AssertPanelShowsSecond(scene, true);
        }

        private static ExampleScene WithPanelSwitching(ExampleScene scene)
        {
            // Set before play, as every object here is added while the Canvas is inactive; the
            // headline starts active like any new GameObject and is expected hidden after play.
            scene.ChatPanel.enablePanelSwitching = true;
            scene.ChatPanel.originalPanel = ExampleScene.Child("OriginalPanel", scene.Canvas);
            scene.ChatPanel.objectsToActivateOnChatOpen.Add(ExampleScene.Child("ChatHeadline", scene.Canvas));
            scene.ChatPanel.closeChatButton = ExampleScene.Child("ChatCloseButton", scene.Canvas).AddComponent<Button>();
            return scene;
        }

        [Fact]
        public void PanelSwitching_OpenCloseAndResetSwapOriginalPanelAndListedObjects()
        {
            ExampleScene scene = Play(s => WithPanelSwitching(s));
            GameObject original = scene.ChatPanel.originalPanel;
            GameObject headline = scene.ChatPanel.objectsToActivateOnChatOpen[0];
            Assert.True(original.activeSelf);
            Assert.False(headline.activeSelf);

            EngineHost.Press(scene.ChatButton);
            Assert.False(original.activeSelf);
            Assert.True(headline.activeSelf);
            Assert.True(scene.ChatPanel.IsChatOpen());
            Wait(4.5f);

            // With panel switching, close leaves the side-door panel on its second child; reset does not
            EngineHost.Press(scene.ChatPanel.closeChatButton);
            AssertClosed(scene);
            Assert.True(original.activeSelf);
            Assert.False(headline.activeSelf);
            Assert.False(scene.ChatPanel.IsChatOpen());
            AssertPanelShowsSecond(scene, true);

            scene.ChatPanel.ResetChat();
            AssertPanelShowsSecond(scene, false);
            Assert.True(original.activeSelf);
        }

        [Fact]
        public void PanelSwitching_SecondStartWhileOpenAndCloseWhileClosedOnlyWarn()
        {
            ExampleScene scene = Play(s => WithPanelSwitching(s));

            scene.ChatPanel.CloseChatSequence();
            Assert.Contains("[Warning] ChatPanelController: Chat ist bereits geschlossen!", _log.ToString());
            Assert.True(scene.ChatPanel.originalPanel.activeSelf);

            EngineHost.Press(scene.ChatButton);
            // At 1.5 s two messages are shown; a second start must only warn, so the count staying
            // at two shows the sequence was neither restarted nor advanced.
            Wait(1.5f);
            scene.ChatPanel.StartChatSequence();
            Assert.Contains("[Warning] ChatPanelController: Chat ist bereits geöffnet!", _log.ToString());
            Assert.Equal(2, Shown(scene));
        }

        [Fact]
        public void TriggerResetButton_WithoutResetToDefaultButton_DoesFullReset()
        {
            ExampleScene scene = Play();
            EngineHost.Press(scene.ChatButton);
            Wait(4.5f);

            scene.ChatPanel.TriggerResetButton();

            AssertClosed(scene);
            AssertPanelShowsSecond(scene, false);
        }

        [Fact]
        public void PanelBinder_UnboundPanelRoot_WarnsAndChangesNothing()
        {
            ExampleScene scene = Play();

            // A fresh child bound by no binder, so the only effect expected is the warning line,
            // with the real panel left on its default child.
            PanelBinder.SetPanelChildView(ExampleScene.Child("Unbound", scene.Canvas), PanelBinder.PanelChildView.Second);

            Assert.Contains("[Warning] PanelBinder.SetPanelChildView: No binding for panel 'Unbound' found!", _log.ToString());
            AssertPanelShowsSecond(scene, false);
        }
    }
}
