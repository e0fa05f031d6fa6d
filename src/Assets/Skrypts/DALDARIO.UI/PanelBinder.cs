/*
 * Keeps one of two children visible per panel root. Each Binding pairs a root with a default and a
 * second child, and the static SetPanelChildView turns the asked child on and the other off.
 * Binders add themselves to a shared static list in OnEnable and leave it in OnDisable, so a
 * binder on an inactive object is not searched. The search runs through binders in the order they
 * were enabled; with no matching binding it only logs a warning.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALDARIO.UI
{
    /// <summary>
    /// Verknüpft Panel-Roots mit ihrem Default- und Second-Child und zeigt je Panel genau eines davon an.
    /// </summary>
    public class PanelBinder : MonoBehaviour
    {
        public enum PanelChildView
        {
            Default,
            Second
        }

        [System.Serializable]
        public class Binding
        {
            [Tooltip("Das Panel-Root, dessen Children umgeschaltet werden.")]
            public GameObject panelRoot;
            [Tooltip("Das Child, das standardmäßig angezeigt wird.")]
            public GameObject defaultChild;
            [Tooltip("Das Child, das nach Abschluss des Chats angezeigt wird.")]
            public GameObject secondChild;
        }

        [Header("Bindings")]
        [Tooltip("Panel-Roots mit ihrem Default- und Second-Child.")]
        public List<Binding> Bindings = new List<Binding>();

        // Alle aktiven PanelBinder, in denen die statischen Methoden suchen
        private static readonly List<PanelBinder> _enabledBinders = new List<PanelBinder>();

        private void OnEnable()
        {
            _enabledBinders.Add(this);
        }

        private void OnDisable()
        {
            _enabledBinders.Remove(this);
        }

        public static void SetPanelChildView(GameObject panelRoot, PanelChildView view)
        {
            foreach (PanelBinder binder in _enabledBinders)
            {
                foreach (Binding binding in binder.Bindings)
                {
                    // Null entries in Bindings are skipped, and the match is by object reference,
                    // not by name.
                    if (binding == null || binding.panelRoot != panelRoot)
                        continue;

                    Debug.Log($"PanelBinder.SetPanelChildView: Showing {view} child of panel '{panelRoot.name}'");
                    // A child left null is skipped, so a binding with only one child still
                    // switches that one.
                    if (binding.defaultChild != null)
                    {
                        binding.defaultChild.SetActive(view == PanelChildView.Default);
                    }
                    if (binding.secondChild != null)
                    {
                        binding.secondChild.SetActive(view == PanelChildView.Second);
                    }
                    // Only the first match acts: a later binding for the same root, in this or
                    // another binder, is never reached.
                    return;
                }
            }

            Debug.LogWarning($"PanelBinder.SetPanelChildView: No binding for panel '{panelRoot?.name ?? "<null>"}' found!");
        }

        public static void ResetPanelToDefault(GameObject panelRoot)
        {
            SetPanelChildView(panelRoot, PanelChildView.Default);
        }
    }
}
