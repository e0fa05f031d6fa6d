using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using DALDARIO.UI;

namespace DALDARIO.UI
{
    /// <summary>
    /// Steuert einen Button, der eine Chat-Sequenz per Klick startet.
    /// Der Button deaktiviert sich nach dem Start (optional).
    /// </summary>
    public class ChatPanelController : MonoBehaviour
    {
        [Header("UI Elements")]
        [Tooltip("Der Button, der gedrückt werden soll, um den Chat zu starten.")]
        public Button chatButton;
        
        [Header("Chat System")]
        [Tooltip("Das GameObject, welches den ChatSequenceController und die Chat-Nachrichten als Children enthält.")]
        public GameObject chatSequenceObject;
        
        // Globaler Status: ist irgendein Agenten-Chat offen?
        public static bool IsAnyChatActive { get; private set; } = false;
        
        [Header("Child Panel Switching")]
        [Tooltip("Soll nach dem Chat automatisch das zweite Child des Panels aktiviert werden?")]
        public bool enableChildSwitching = true;
        private ChatSequenceController _chatSequenceController;
        /// <summary>
        /// Tracked only when enablePanelSwitching is on. Otherwise it stays false, IsChatOpen
        /// reports false, and the guards in StartChatSequence and CloseChatSequence are skipped.
        /// </summary>
        private bool _chatIsOpen = false;

        private void Awake()
        {
            // Verknüpfung der Panels und des ChatSequenceController herstellen
            if (chatSequenceObject != null)
            {
                _chatSequenceController = chatSequenceObject.GetComponent<ChatSequenceController>();
                if (_chatSequenceController == null)
                {
                    Debug.LogError($"ChatPanelController: Das zugewiesene chatSequenceObject '{chatSequenceObject.name}' hat keinen ChatSequenceController!", this);
                }
                else
                {
                    // Wenn Child-Switching aktiviert ist, setze den `assignedPanelRoot` im ChatSequenceController
                    if (enableChildSwitching && panelRootForChildSwitching != null)
                    {
                        Debug.Log($"ChatPanelController.Awake: Configuring child switching. panelRootForChildSwitching='{GetSafeName(panelRootForChildSwitching)}'");
                        // These writes override the sequence controller's own inspector values.
                        // When this branch is skipped, that controller keeps its own
                        // assignedPanelRoot and controlPanelChildViews. A sequence object that is
                        // active at load may run its own Awake before this one, so its first
                        // TryShowDefaultChild can still see its old values.
                        _chatSequenceController.assignedPanelRoot = panelRootForChildSwitching;
                        _chatSequenceController.controlPanelChildViews = true;
                    }
                    else
                    {
                        Debug.Log($"ChatPanelController.Awake: Child switching not enabled or no panelRootForChildSwitching assigned. enableChildSwitching={enableChildSwitching} panelRootForChildSwitching={GetSafeName(panelRootForChildSwitching)}");
                    }

                    // Abonniere das Ende der Sequenz
                    _chatSequenceController.onSequenceCompleted.AddListener(OnChatSequenceCompleted);
                }
            }
        }

        [Header("Optionale Einstellungen")]
        [Tooltip("Soll der Button deaktiviert werden, nachdem der Chat gestartet wurde?")]
        public bool disableButtonAfterStart = true;

        [Header("Panel Management (Optional)")]
        [Tooltip("Soll ein Panel-Wechsel stattfinden? Wenn aktiviert, wird das aktuelle Panel deaktiviert und das Agent Chat Panel aktiviert.")]
        public bool enablePanelSwitching = false;
        [Tooltip("Das ursprüngliche Panel, welches deaktiviert werden soll, wenn der Chat geöffnet wird (nur wenn Panel-Switching aktiviert ist).")]
        public GameObject originalPanel;
        [Tooltip("Liste von GameObjects, die beim Öffnen des Chats aktiviert werden sollen (z.B. Hintergrund, Headline, Buttons).")]
        public List<GameObject> objectsToActivateOnChatOpen = new List<GameObject>();
        [Tooltip("Das Panel-Root für das Child-Switching (sollte das Seitentür-Panel sein, das Default- und Second-Child hat).")]
        public GameObject panelRootForChildSwitching;
        [Tooltip("Der Schließ-Button im Agent Chat Panel (nur wenn Panel-Switching aktiviert ist).")]
        public Button closeChatButton;
        [Tooltip("Soll der Chat automatisch nach einer bestimmten Zeit wieder deaktiviert werden?")]
        public bool autoHideChatAfterSequence = false;
        [Tooltip("Zeit in Sekunden, nach der der Chat automatisch ausgeblendet wird (nur wenn autoHideChatAfterSequence aktiviert ist).")]
        public float autoHideDelay = 5f;

        private void Start()
        {
            // Stelle sicher, dass der Button einen Listener hat
            if (chatButton != null)
            {
                chatButton.onClick.AddListener(OnChatButtonClicked);
            }
            else
            {
                Debug.LogError("ChatPanelController: Kein Button zugewiesen!", this);
            }

            // Stelle sicher, dass der Close-Button einen Listener hat (falls Panel-Switching aktiviert ist)
            if (enablePanelSwitching && closeChatButton != null)
            {
                closeChatButton.onClick.AddListener(OnCloseChatButtonClicked);
            }

            // Chat-Sequenz standardmäßig ausblenden
            if (chatSequenceObject != null)
            {
                // Deactivating fires the sequence's OnDisable. That stops any run it started on
                // load and, with restartOnEnable, hides its messages, so nothing shows until
                // StartChatSequence.
                chatSequenceObject.SetActive(false);
            }

            // Wenn Panel-Switching aktiviert ist, zeige originalPanel an und Agent-Chat-Panel aus
            if (enablePanelSwitching)
            {
                InitializePanelsForSwitching();
            }
        }

        private void OnDestroy()
        {
            // Listener sauber abmelden
            if (chatButton != null)
            {
                chatButton.onClick.RemoveListener(OnChatButtonClicked);
            }

            if (enablePanelSwitching && closeChatButton != null)
            {
                closeChatButton.onClick.RemoveListener(OnCloseChatButtonClicked);
            }

            if (_chatSequenceController != null)
            {
                // The subscription was made in Awake. Removing it stops a surviving sequence
                // controller from calling back into a destroyed panel controller.
                _chatSequenceController.onSequenceCompleted.RemoveListener(OnChatSequenceCompleted);
            }
        }

        private void InitializePanelsForSwitching()
        {
            if (!enablePanelSwitching)
                return;

            // Zeige das Original-Panel an
            if (originalPanel != null)
            {
                originalPanel.SetActive(true);
            }

            // Verstecke alle Objekte
            SetObjectsInListActive(false);
            _chatIsOpen = false;
        }

        private void OnChatSequenceCompleted()
        {
            Debug.Log($"ChatPanelController: Chat-Sequenz beendet. Child-Switching und Auto-Hide werden verarbeitet.");

            // Wenn Auto-Hide aktiviert ist, starte Timer zum Ausblenden
            if (autoHideChatAfterSequence)
            {
                // Started on this component, so StopAllCoroutines in CloseChatSequence and
                // ResetChat cancels it. The wait is autoHideDelay seconds of scaled time.
                StartCoroutine(AutoHideChatCoroutine());
            }
        }

        private void SetObjectsInListActive(bool active)
        {
            if (objectsToActivateOnChatOpen != null)
            {
                foreach (GameObject obj in objectsToActivateOnChatOpen)
                {
                    if (obj != null)
                    {
                        obj.SetActive(active);
                    }
                }
            }
        }

        private void OnChatButtonClicked()
        {
            StartChatSequence();
        }

        private void OnCloseChatButtonClicked()
        {
            CloseChatSequence();
        }

        /// <summary>
        /// Startet die Chat-Sequenz.
        /// </summary>
        public void StartChatSequence()
        {
            Debug.Log($"ChatPanelController.StartChatSequence: Starting chat sequence");
            if (chatSequenceObject == null)
            {
                Debug.LogError("ChatPanelController: Kein chatSequenceObject zugewiesen!", this);
                return;
            }

            if (_chatSequenceController == null)
            {
                Debug.LogError("ChatPanelController: ChatSequenceController nicht gefunden!", this);
                return;
            }

            // Wenn Panel-Switching aktiviert ist, wechsle vom Original-Panel zum Chat-Panel
            if (enablePanelSwitching)
            {
                // Without panel switching there is no guard. A repeat call leaves an already
                // active sequence object as it is, so the sequence does not restart.
                if (_chatIsOpen)
                {
                    Debug.LogWarning("ChatPanelController: Chat ist bereits geöffnet!");
                    return;
                }

                // Deaktiviere das Original-Panel
                if (originalPanel != null)
                {
                    originalPanel.SetActive(false);
                }

                // Aktiviere alle Objekte in der Liste
                SetObjectsInListActive(true);
                _chatIsOpen = true;
            }

            // Aktiviere den ChatSequenceController
            chatSequenceObject.SetActive(true);

            // Markiere global, dass ein Chat aktiv ist
            IsAnyChatActive = true;

            // Deaktiviere den Button, falls gewünscht
            if (disableButtonAfterStart && chatButton != null)
            {
                chatButton.interactable = false;
            }

            Debug.Log("Chat-Sequenz gestartet!");
        }

        /// <summary>
        /// Schließt den Chat und wechselt zurück zum Original-Panel.
        /// </summary>
        public void CloseChatSequence()
        {
            Debug.Log($"ChatPanelController.CloseChatSequence: Starting to close chat sequence");
            // Without panel switching, closing an already closed chat runs every step again.
            if (enablePanelSwitching && !_chatIsOpen)
            {
                Debug.LogWarning("ChatPanelController: Chat ist bereits geschlossen!");
                return;
            }

            // Ein noch ausstehendes Auto-Hide abbrechen
            StopAllCoroutines();

            // Deaktiviere den ChatSequenceController
            if (chatSequenceObject != null)
            {
                // This fires the sequence's OnDisable. If a run was still going, the next start
                // waits the full delay for its first pending message.
                chatSequenceObject.SetActive(false);
            }

            // Globalen Chat-Zustand zurücksetzen
            IsAnyChatActive = false;

            // Wenn Panel-Switching aktiviert ist, wechsle vom Chat-Panel zum Original-Panel
            if (enablePanelSwitching)
            {
                // Deaktiviere alle Objekte in der Liste
                SetObjectsInListActive(false);

                // Aktiviere das Original-Panel
                if (originalPanel != null)
                {
                    originalPanel.SetActive(true);
                }
                _chatIsOpen = false;
            }

            // Setze das assignedPanelRoot zurück auf DefaultChild (falls Child-Switching aktiviert)
            if (enableChildSwitching && panelRootForChildSwitching != null && !enablePanelSwitching)
            {
                Debug.Log($"ChatPanelController.CloseChatSequence: Resetting panel '{panelRootForChildSwitching.name}' to default child");
                PanelBinder.ResetPanelToDefault(panelRootForChildSwitching);
            }

            // Reaktiviere den Button, falls er vorher deaktiviert wurde
            if (chatButton != null)
            {
                // Re-enabled whether or not disableButtonAfterStart turned it off.
                chatButton.interactable = true;
            }

            Debug.Log("Chat-Sequenz geschlossen!");
        }

        /// <summary>
        /// Stoppt die Chat-Sequenz (sofortige Deaktivierung).
        /// </summary>
        public void StopChatSequence()
        {
            CloseChatSequence();
        }

        /// <summary>
        /// Setzt den Chat-Controller zurück (Reset).
        /// </summary>
        public void ResetChat()
        {
            Debug.Log($"=== ChatPanelController.ResetChat: STARTING RESET - Resetting chat and panel states ===");
            
            // Reset the chat sequence controller
            if (_chatSequenceController != null)
            {
                Debug.Log($"ChatPanelController.ResetChat: Calling _chatSequenceController.ResetAll()");
                // ResetAll runs while the sequence object may still be active, so the run is
                // stopped and messages are hidden before the object is deactivated below.
                _chatSequenceController.ResetAll();
            }
            else
            {
                Debug.LogWarning($"ChatPanelController.ResetChat: _chatSequenceController is null!");
            }

            // Cancel a pending auto-hide
            StopAllCoroutines();

            // Deactivate the chat sequence object
            if (chatSequenceObject != null)
            {
                Debug.Log($"ChatPanelController.ResetChat: Deactivating chatSequenceObject");
                chatSequenceObject.SetActive(false);
            }

            // Reset global chat state
            IsAnyChatActive = false;
            Debug.Log($"ChatPanelController.ResetChat: Set IsAnyChatActive = false");

            // Reset panel switching if enabled
            if (enablePanelSwitching)
            {
                Debug.Log($"ChatPanelController.ResetChat: Panel-Switching is enabled, resetting panel states");
                
                // Deactivate chat panel objects
                SetObjectsInListActive(false);

                // Reactivate original panel
                if (originalPanel != null)
                {
                    originalPanel.SetActive(true);
                    Debug.Log($"ChatPanelController.ResetChat: Reactivated originalPanel '{originalPanel.name}'");
                }
                _chatIsOpen = false;
            }

            // Reset child panel view if enabled
            if (enableChildSwitching && panelRootForChildSwitching != null)
            {
                Debug.Log($"ChatPanelController.ResetChat: Child-Switching enabled, resetting panel '{panelRootForChildSwitching.name}' to default child");
                PanelBinder.ResetPanelToDefault(panelRootForChildSwitching);
            }

            // Reactivate button if was disabled
            if (chatButton != null)
            {
                chatButton.interactable = true;
                Debug.Log($"ChatPanelController.ResetChat: Reactivated chat button");
            }

            Debug.Log($"=== ChatPanelController.ResetChat: RESET COMPLETED ===");
        }

        private IEnumerator AutoHideChatCoroutine()
        {
            yield return new WaitForSeconds(autoHideDelay);
            CloseChatSequence();
        }

        /// <summary>
        /// Öffentliche Methode zum Starten der Chat-Sequenz (kann auch direkt aufgerufen werden).
        /// </summary>
        public void OnStartChatButtonPressed()
        {
            StartChatSequence();
        }

        /// <summary>
        /// Öffentliche Methode zum Stoppen der Chat-Sequenz.
        /// </summary>
        public void OnStopChatButtonPressed()
        {
            StopChatSequence();
        }

        /// <summary>
        /// Öffentliche Methode zum Schließen des Chats (kann auch direkt aufgerufen werden).
        /// </summary>
        public void OnCloseChatButtonPressed()
        {
            CloseChatSequence();
        }

        /// <summary>
        /// Öffentliche Methode zum Resetten des Chats (kann auch direkt aufgerufen werden).
        /// </summary>
        public void OnResetChatButtonPressed()
        {
            Debug.Log($"=== RESET BUTTON PRESSED! OnResetChatButtonPressed() called ===");
            ResetChat();
        }

        /// <summary>
        /// Test-Methode um zu prüfen, ob der Button Events funktionieren
        /// </summary>
        public void TestResetButtonConnection()
        {
            Debug.Log("=== TEST RESET BUTTON CONNECTION - BUTTON IS WORKING! ===");
            Debug.Log("=== TEST RESET BUTTON CONNECTION - BUTTON IS WORKING! ===");
            Debug.Log("=== TEST RESET BUTTON CONNECTION - BUTTON IS WORKING! ===");
            ResetAllChatAndPanelStates();
        }

        /// <summary>
        /// Setzt alle Chat- und Panel-Zustände zurück
        /// </summary>
        public void ResetAllChatAndPanelStates()
        {
            Debug.Log($"=== ChatPanelController.ResetAllChatAndPanelStates: PERFORMING COMPLETE RESET ===");
            // With panel switching on and the chat already closed, CloseChatSequence only warns
            // and returns. ResetChat below still performs the full reset either way.
            CloseChatSequence();
            ResetChat();
            Debug.Log($"=== ChatPanelController.ResetAllChatAndPanelStates: COMPLETE RESET FINISHED ===");
        }

        /// <summary>
        /// Setzt nur die Panel-Zustände ohne den Chat zu schließen
        /// </summary>
        public void ResetOnlyPanelStates()
        {
            Debug.Log($"=== ChatPanelController.ResetOnlyPanelStates: RESETTING ONLY PANEL STATES ===");
            
            // Reset child panel view if enabled
            if (enableChildSwitching && panelRootForChildSwitching != null)
            {
                Debug.Log($"ChatPanelController.ResetOnlyPanelStates: Resetting panel '{panelRootForChildSwitching.name}' to default child");
                PanelBinder.ResetPanelToDefault(panelRootForChildSwitching);
            }
            else
            {
                Debug.LogWarning($"ChatPanelController.ResetOnlyPanelStates: Child-Switching not enabled or panelRootForChildSwitching not set");
            }

            Debug.Log($"=== ChatPanelController.ResetOnlyPanelStates: PANEL RESET COMPLETED ===");
        }

        /// <summary>
        /// Gibt zurück, ob der Chat aktuell geöffnet ist.
        /// </summary>
        public bool IsChatOpen()
        {
            return _chatIsOpen;
        }

        /// <summary>
        /// Triggert den Reset-Button im ChatSequenceController
        /// </summary>
        public void TriggerResetButton()
        {
            // Versuch, den Reset-Button über den ChatSequenceController zu triggern
            if (_chatSequenceController != null && _chatSequenceController.resetToDefaultButton != null)
            {
                Debug.Log($"ChatPanelController.TriggerResetButton: Triggering reset button on ChatSequenceController");
                // Invoke runs only the listeners attached to that button, such as
                // ResetAssignedPanelToDefault added in the sequence controller's Awake, even if
                // the button is not interactable. The full ResetAllChatAndPanelStates runs only
                // when no such button is set.
                _chatSequenceController.resetToDefaultButton.onClick.Invoke();
            }
            else
            {
                Debug.LogWarning($"ChatPanelController.TriggerResetButton: No resetToDefaultButton found on ChatSequenceController");
                
                // Fallback: Direkt reset ausführen
                ResetAllChatAndPanelStates();
            }
        }

        /// <summary>
        /// Helper method to safely get GameObject name
        /// </summary>
        private string GetSafeName(GameObject obj)
        {
            // Unity's overloaded == treats destroyed objects as null, so they also print "<null>".
            if (obj == null) return "<null>";
            try { return obj.name; } catch { return "<destroyed>"; }
        }
    }
}
