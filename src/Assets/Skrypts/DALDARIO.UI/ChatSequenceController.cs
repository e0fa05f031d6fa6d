/*
 * Reveals a list of message GameObjects one after another, with a delay before or between each,
 * and can pick up again at the first hidden message. Awake and OnEnable gather the children of
 * messagesParent, hide them and start the RunSequence coroutine, and OnDisable stops it. The
 * timing fields carry over between a stop and a restart, so a resumed run waits either the time
 * still left on a delay or the full delay after StopSequence. At the end the assigned panel root
 * is switched to its second child through PanelBinder and onSequenceCompleted fires.
 * SyncDelaysList keeps perMessageDelaySeconds the same length as messages.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace DALDARIO.UI
{
    /// <summary>
    /// Shows child GameObjects sequentially with a delay between them.
    /// Use one parent GameObject with multiple children; enable this component on the parent.
    /// </summary>
    public class ChatSequenceController : MonoBehaviour
    {
        /// <summary>
        /// When autoCollectChildren is on, Awake and OnEnable clear and rebuild this list from the
        /// children of messagesParent, so entries set by hand are replaced.
        /// </summary>
        [Header("Messages (display order)")]
        [Tooltip("Messages will be shown in this order. Leave empty and enable Auto Collect to use children of the parent.")]
        public List<GameObject> messages = new List<GameObject>();

        /// <summary>
        /// Its length follows messages through SyncDelaysList, which pads with zeros and trims
        /// extra entries.
        /// </summary>
        [Header("Delays per message (seconds)")]
        [Tooltip("Delay before showing each message. Index 0 is ignored and forced to 0.")]
        public List<float> perMessageDelaySeconds = new List<float>();

        public enum DelayMappingMode
        {
            BeforeEachMessage, // default: delay before showing the message
            /// <summary>
            /// In this mode entry i - 1 is the wait before message i, and message 0 appears at
            /// once.
            /// </summary>
            BetweenMessages    // delay between previous message and this one
        }

        [Header("Delay Mapping")]
        [Tooltip("How to interpret the delay list: BeforeEachMessage = Delay[i] is before Message[i]; BetweenMessages = Delay[i] is between Message[i] and Message[i+1].")]
        public DelayMappingMode delayMapping = DelayMappingMode.BeforeEachMessage;

        [Header("Container (optional)")]
        [Tooltip("Parent transform that contains the message GameObjects as children. Defaults to this transform.")]
        public Transform messagesParent;

        [Header("Behaviour")]
        [Tooltip("Automatically collect all direct children from the parent as messages.")]
        public bool autoCollectChildren = true;
        [Tooltip("Hide all messages on Awake before starting the sequence.")]
        public bool hideAllAtStart = true;
        [Tooltip("Automatically start the sequence on OnEnable.")]
        public bool startOnEnable = true;
        /// <summary>
        /// Makes OnEnable call ResetAll, which hides every message, so the run begins at message 0
        /// instead of the first hidden one, and makes OnDisable hide the messages.
        /// </summary>
        [Tooltip("When enabled, the chat resets on each OnEnable and starts from the beginning.")]
        public bool restartOnEnable = true;

        /// <summary>
        /// ChatPanelController sets assignedPanelRoot and this flag in its Awake when its child
        /// switching is on.
        /// </summary>
        [Header("PanelBinder Integration (optional)")]
        [Tooltip("Beim Start des Chats das DefaultChild anzeigen; nach Abschluss auf SecondChild umschalten.")]
        public bool controlPanelChildViews = true;
        [Tooltip("Panel-Root (aus PanelBinder.Bindings), dessen Default-/SecondChild je nach Chat-Status angezeigt wird.")]
        public GameObject assignedPanelRoot;
        [Tooltip("Optionaler Button, der das Panel wieder auf das DefaultChild zurücksetzt.")]
        public Button resetToDefaultButton;

        [Header("Events")]
        [Tooltip("Event wird ausgelöst, wenn die Chat-Sequenz vollständig durchgelaufen ist.")]
        public UnityEvent onSequenceCompleted;

        /// <summary>
        /// Holds the running coroutine, or null when nothing is running; IsRunning reads this.
        /// </summary>
        private Coroutine _run;
        /// <summary>
        /// Time.time of the last message shown, used to subtract time already waited when a run
        /// resumes.
        /// </summary>
        private float _lastMessageShownTime = 0f;
        private bool _hasAnyMessageBeenShown = false;
        /// <summary>
        /// Set by StopSequence so the first message of the next run waits its full delay and not
        /// only the time left.
        /// </summary>
        private bool _restartFirstPendingWithFullDelay = false;
        /// <summary>
        /// Lets StartSequence see that RunSequence finished within the StartCoroutine call, without
        /// reaching a yield.
        /// </summary>
        private bool _sequenceFinished = false;

        public bool IsRunning => _run != null;

        private void Reset()
        {
            // Editor convenience: use this transform as parent by default
            messagesParent = transform;
            // Editor-only callback; it fills messages from this transform's children as soon as
            // the component is added.
            AutoFillFromParent();
            SyncDelaysList();
        }

        private void OnValidate()
        {
            SyncDelaysList();
        }

        private void Awake()
        {
            // This has to run before AutoFillFromParent, which does nothing while messagesParent
            // is null.
            if (messagesParent == null)
            {
                messagesParent = transform;
            }

            if (autoCollectChildren)
            {
                AutoFillFromParent();
            }

            if (hideAllAtStart)
            {
                SetAllActive(false);
            }

            // PanelBinder: Default-Child beim Start anzeigen
            TryShowDefaultChild();

            // Reset-Button-Integration
            if (resetToDefaultButton != null)
            {
                // ChatPanelController.TriggerResetButton calls this button's onClick, which
                // reaches ResetAssignedPanelToDefault through this listener.
                resetToDefaultButton.onClick.AddListener(ResetAssignedPanelToDefault);
            }
        }

        private void OnEnable()
        {
            if (autoCollectChildren)
            {
                AutoFillFromParent();
            }
            if (restartOnEnable)
            {
                // ResetAll stops any run, hides all messages and clears the timing, so the
                // following StartSequence begins at index 0.
                ResetAll();
            }
            // PanelBinder: beim Start Default-Child sicherstellen
            TryShowDefaultChild();
            if (startOnEnable)
            {
                StartSequence();
            }
        }

        private void OnDisable()
        {
            // StopSequence sets the full-delay flag, so a later run that resumes without a reset
            // waits the whole delay for its first message.
            StopSequence();
            if (restartOnEnable)
            {
                SetAllActive(false);
            }
        }

        private void OnDestroy()
        {
            // Sauber abmelden
            if (resetToDefaultButton != null)
            {
                resetToDefaultButton.onClick.RemoveListener(ResetAssignedPanelToDefault);
            }
        }

        public void StartSequence()
        {
            if (_run != null)
            {
                // The coroutine is stopped directly, not through StopSequence, so the full-delay
                // flag stays unset and the resumed message waits only the time left.
                StopCoroutine(_run);
            }
            _sequenceFinished = false;
            // StartCoroutine runs RunSequence up to its first yield. If nothing waits,
            // CompleteSequence has already cleared _run, and keeping this finished handle would
            // leave IsRunning true.
            Coroutine run = StartCoroutine(RunSequence());
            // A sequence that finished without waiting has nothing left running
            _run = _sequenceFinished ? null : run;
        }

        public void StopSequence()
        {
            if (_run != null)
            {
                StopCoroutine(_run);
                _run = null;
                _restartFirstPendingWithFullDelay = true;
            }
        }

        public void ResetAll()
        {
            Debug.Log($"ChatSequenceController.ResetAll: Resetting chat sequence and panels");
            // Stopping first keeps a running coroutine from showing messages again after they are
            // hidden.
            StopSequence();
            SetAllActive(false);
            _lastMessageShownTime = 0f;
            _hasAnyMessageBeenShown = false;

            // Wenn Panel-Steuerung aktiv ist, auch das Panel zurücksetzen
            if (controlPanelChildViews && assignedPanelRoot != null)
            {
                Debug.Log($"ChatSequenceController.ResetAll: Also resetting panel to default child");
                ResetAssignedPanelToDefault();
            }
        }

        private IEnumerator RunSequence()
        {
            if (messages == null || messages.Count == 0)
            {
                _sequenceFinished = true;
                yield break;
            }

            // Ensure delay list size matches messages
            SyncDelaysList();

            // Find first pending (inactive) message to resume from
            int startIndex = FindFirstInactiveMessageIndex();
            // Returns -1 only when every entry is active and non-null. The run then completes at
            // once, so the panel switch and the event still happen.
            if (startIndex < 0)
            {
                CompleteSequence();
                yield break;
            }

            if (delayMapping == DelayMappingMode.BeforeEachMessage)
            {
                for (int i = startIndex; i < messages.Count; i++)
                {
                    // Negative delays are clamped to 0. Message 0 never waits in this mode, even
                    // if the list was changed after the last sync.
                    float delay = Mathf.Max(0f, perMessageDelaySeconds[i]);
                    if (i == 0) delay = 0f;

                    // For the first pending one after pause: wait only the remaining time
                    float elapsedToWait = delay;
                    if (i == startIndex)
                    {
                        if (_restartFirstPendingWithFullDelay)
                        {
                            // Force full wait on restart
                            elapsedToWait = delay;
                        }
                        else
                        {
                            // Example: delays [0, 2, 3], message 1 shown at t=12, StartSequence
                            // called again at t=13. startIndex is 2, elapsed is 1, and only 2 more
                            // seconds are waited. After StopSequence the full 3 seconds are
                            // waited.
                            float elapsed = _hasAnyMessageBeenShown ? Time.time - _lastMessageShownTime : 0f;
                            elapsedToWait = Mathf.Max(0f, delay - elapsed);
                        }
                    }

                    if (elapsedToWait > 0f)
                    {
                        yield return new WaitForSeconds(elapsedToWait);
                    }
                    SafeSetActive(messages[i], true);
                    _lastMessageShownTime = Time.time;
                    _hasAnyMessageBeenShown = true;
                    // The full wait applies only to the first pending message, so the flag is
                    // cleared after any message is shown.
                    _restartFirstPendingWithFullDelay = false;
                }
            }
            else // BetweenMessages
            {
                // Ensure first message is shown immediately on very first run
                if (startIndex == 0)
                {
                    // Message 0 appears without a delay, and the loop then starts at index 1. With
                    // a single message the loop body never runs.
                    SafeSetActive(messages[0], true);
                    _lastMessageShownTime = Time.time;
                    _hasAnyMessageBeenShown = true;
                    startIndex = 1;
                }

                for (int i = startIndex; i < messages.Count; i++)
                {
                    // Example: delays [1, 2, 5] for three messages. Message 1 waits 1 s after
                    // message 0 and message 2 waits 2 s after message 1.
                    float delay = Mathf.Max(0f, perMessageDelaySeconds[i - 1]);
                    float elapsedToWait = delay;
                    if (i == startIndex)
                    {
                        if (_restartFirstPendingWithFullDelay)
                        {
                            // Force full wait on restart
                            elapsedToWait = delay;
                        }
                        else
                        {
                            float elapsed = _hasAnyMessageBeenShown ? Time.time - _lastMessageShownTime : 0f;
                            elapsedToWait = Mathf.Max(0f, delay - elapsed);
                        }
                    }

                    if (elapsedToWait > 0f)
                    {
                        yield return new WaitForSeconds(elapsedToWait);
                    }
                    SafeSetActive(messages[i], true);
                    _lastMessageShownTime = Time.time;
                    _hasAnyMessageBeenShown = true;
                    _restartFirstPendingWithFullDelay = false;
                }
            }

            CompleteSequence();
        }

        private int FindFirstInactiveMessageIndex()
        {
            if (messages == null) return -1;
            int firstInactive = -1;
            int lastActive = -1;
            for (int i = 0; i < messages.Count; i++)
            {
                var go = messages[i];
                // Null entries count as inactive, so a run can start at a null slot. SafeSetActive
                // skips nulls, so the run goes on to the next index.
                if (go != null && go.activeSelf)
                {
                    lastActive = i;
                }
                else if (firstInactive < 0)
                {
                    firstInactive = i;
                }
            }

            // Initialisiere Timer beim Resume, falls keiner vorhanden ist
            if (lastActive >= 0 && !_hasAnyMessageBeenShown)
            {
                _hasAnyMessageBeenShown = true;
                _lastMessageShownTime = Time.time;
            }

            return firstInactive;
        }

        private void CompleteSequence()
        {
            // _run is cleared here because the coroutine is ending. When called from within
            // StartCoroutine, StartSequence uses _sequenceFinished to avoid storing the finished
            // handle again.
            _run = null;
            _sequenceFinished = true;
            
            Debug.Log($"ChatSequenceController.RunSequence: Sequence completed. controlPanelChildViews={controlPanelChildViews}");
            
            // Am Ende: optional auf SecondChild umschalten
            if (controlPanelChildViews)
            {
                TryShowSecondChild();
            }
            
            // PanelBinder switching happens before the event, so listeners such as
            // ChatPanelController's auto-hide see the second child already shown.
            if (onSequenceCompleted != null)
            {
                Debug.Log($"ChatSequenceController.RunSequence: Firing onSequenceCompleted event");
                onSequenceCompleted.Invoke();
            }
            else
            {
                Debug.Log($"ChatSequenceController.RunSequence: No onSequenceCompleted event listeners");
            }
        }

        private void AutoFillFromParent()
        {
            if (messagesParent == null)
            {
                return;
            }

            // Inactive children are collected as well, in transform order, so the hierarchy order
            // is the display order.
            messages.Clear();
            for (int i = 0; i < messagesParent.childCount; i++)
            {
                Transform child = messagesParent.GetChild(i);
                if (child != null)
                {
                    messages.Add(child.gameObject);
                }
            }

            // After (re)build, ensure the delays list matches
            SyncDelaysList();
        }

        private void SetAllActive(bool active)
        {
            // Prefer using the collected messages list if present
            if (messages != null)
            {
                for (int i = 0; i < messages.Count; i++)
                {
                    SafeSetActive(messages[i], active);
                }
                // The parent-children fallback below is reached only when messages has been set to
                // null.
                return;
            }

            // Fallback: directly toggle children under parent
            if (messagesParent != null)
            {
                for (int i = 0; i < messagesParent.childCount; i++)
                {
                    SafeSetActive(messagesParent.GetChild(i)?.gameObject, active);
                }
            }
        }

        private void SafeSetActive(GameObject go, bool active)
        {
            // Comparing activeSelf first skips SetActive calls that would change nothing.
            if (go != null && go.activeSelf != active)
            {
                go.SetActive(active);
            }
        }

        private void SyncDelaysList()
        {
            int count = messages != null ? messages.Count : 0;

            // Ensure the list exists
            if (perMessageDelaySeconds == null)
            {
                // The list is created with count as its starting capacity. The loop below then
                // fills it with zeros.
                perMessageDelaySeconds = new List<float>(count);
            }

            // Grow or shrink
            while (perMessageDelaySeconds.Count < count)
            {
                perMessageDelaySeconds.Add(0f);
            }

            if (perMessageDelaySeconds.Count > count)
            {
                // Example: 3 messages with delays [0.5, 1, 4, 7] are trimmed to [0.5, 1, 4], and
                // in BeforeEachMessage mode the first entry becomes 0, giving [0, 1, 4].
                perMessageDelaySeconds.RemoveRange(count, perMessageDelaySeconds.Count - count);
            }

            // Enforce Index 0 = 0s when using BeforeEachMessage mapping
            if (delayMapping == DelayMappingMode.BeforeEachMessage && perMessageDelaySeconds.Count > 0)
            {
                // Only BeforeEachMessage forces index 0, because in BetweenMessages index 0 is the
                // wait before message 1.
                perMessageDelaySeconds[0] = 0f;
            }
        }

        private void TryShowDefaultChild()
        {
            Debug.Log($"ChatSequenceController.TryShowDefaultChild: controlPanelChildViews={controlPanelChildViews} assignedPanelRoot={assignedPanelRoot?.name ?? "<null>"}");
            
            // Does nothing unless panel control is on and a root is assigned, both of which
            // ChatPanelController.Awake may set.
            if (!controlPanelChildViews || assignedPanelRoot == null)
                return;

            Debug.Log($"ChatSequenceController.TryShowDefaultChild: Calling PanelBinder.ResetPanelToDefault with panelRoot '{assignedPanelRoot.name}'");
            PanelBinder.ResetPanelToDefault(assignedPanelRoot);
        }

        private void TryShowSecondChild()
        {
            Debug.Log($"ChatSequenceController.TryShowSecondChild: controlPanelChildViews={controlPanelChildViews} assignedPanelRoot={assignedPanelRoot?.name ?? "<null>"}");
            
            if (!controlPanelChildViews || assignedPanelRoot == null)
                return;

            Debug.Log($"ChatSequenceController.TryShowSecondChild: Calling PanelBinder.SetPanelChildView with panelRoot '{assignedPanelRoot.name}' to Second");
            // Called only from CompleteSequence, so the second child appears once every message is
            // shown.
            PanelBinder.SetPanelChildView(assignedPanelRoot, PanelBinder.PanelChildView.Second);
        }

        public void ResetAssignedPanelToDefault()
        {
            Debug.Log($"ChatSequenceController.ResetAssignedPanelToDefault: Resetting panel assignedPanelRoot={assignedPanelRoot?.name ?? "<null>"}");
            
            // Unlike TryShowDefaultChild, this does not check controlPanelChildViews, so the reset
            // button works even with panel control off.
            if (assignedPanelRoot == null)
            {
                Debug.LogWarning($"ChatSequenceController.ResetAssignedPanelToDefault: No assignedPanelRoot set!");
                return;
            }

            Debug.Log($"ChatSequenceController.ResetAssignedPanelToDefault: Calling PanelBinder.ResetPanelToDefault for '{assignedPanelRoot.name}'");
            PanelBinder.ResetPanelToDefault(assignedPanelRoot);
        }
    }
}
