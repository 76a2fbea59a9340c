using System.Collections.Generic;
using UnityEngine;
using Oblevan.UI;

namespace Oblevan
{
    public class PopupUtility : MonoBehaviour
    {
        private static PopupUtility instance;
        /// <summary>
        /// Holds pending popups in request order. Only one is dequeued per request flag, so several
        /// queued in one frame open one at a time, each exit requesting the next.
        /// </summary>
        private readonly Queue<Popup> popupQueue = new Queue<Popup>();

        /// <summary>
        /// Darkens the background when a pop-up is opened.
        /// </summary>
        [SerializeField] private GameObject popupBackground;

        [Header("Pop-up Types")]
        [SerializeField] private HUPopup huPopup;
        [SerializeField] private TextInputPopup textInputPopup;
        [SerializeField] private ExitPopup exitPopup;
        [SerializeField] private ExportPopup exportPopup;
        /// <summary>
        /// Set by the static Open methods, possibly several times per frame; Update consumes it
        /// once.
        /// </summary>
        private bool openPopup                  = false;
        // Extensions
        [SerializeField] private LateralityPopup lateralityPopup;
        [SerializeField] private SolverLogPopup solverLogPopup;
        [SerializeField] private ModelChangePopup modelChangePopup; 

        /// <summary>
        /// Container structure which contains a target IPopup to Open with an array of input 
        /// parameters to the Open call.
        /// </summary>
        public class Popup
        {
            public readonly IPopup window;
            /// <summary>
            /// Never null after construction; missing args and labels become empty arrays so Open
            /// implementations can index-check safely.
            /// </summary>
            public bool[] args;
            public string[] labels;
            public System.Action beforeOpen;

            public Popup(IPopup window, bool[] args = null, string[] labels = null)
            {
                this.window = window;
                this.args   = args ?? new bool[0];
                this.labels = labels ?? new string[0];
            }
        }

        /// <summary>
        /// Assigns popup delegate functions and sets up static functions to configure the popup input variables.
        /// </summary>
        private void Awake()
        {
            // Each popup must be assigned in the inspector; a missing reference throws here and
            // stops the remaining subscriptions.
            instance = this;
            // Set up the delegate function called when the 'exit' button of each popup is pressed.
            huPopup.OnExit         += HidePopupPanel;
            textInputPopup.OnExit  += HidePopupPanel;
            exitPopup.OnExit       += HidePopupPanel;
            exportPopup.OnExit     += HidePopupPanel;

            // Only the exit popup gets an Initialize call here.
            exitPopup.Initialize();
            ExtensionInitializations();
        }

        private void ExtensionInitializations()
        {
            lateralityPopup.OnExit += HidePopupPanel;
            solverLogPopup.OnExit  += HidePopupPanel;
            modelChangePopup.OnExit += HidePopupPanel;
        }

        /// <summary>
        /// Updates the popup view to open the next popup in the queue and shows the background.
        /// </summary>
        private void Update()
        {
            if (instance.openPopup)
            {
                if (!popupBackground.activeInHierarchy)
                    popupBackground.SetActive(true);
                // Cleared before opening, so a popup that closes during its own Open still
                // requests the next one.
                instance.openPopup = false;
                instance.OpenNextPopup();
            }
        }

        /// <summary>
        /// Executes the Open function to open the next popup in the queue.
        /// </summary>
        private void OpenNextPopup()
        {
            if (popupQueue.Count > 0)
            {
                Popup popup = popupQueue.Dequeue();
                if (popup.beforeOpen != null)
                    popup.beforeOpen();
                popup.window.Open(popup.args, popup.labels);
            }
        }

        /// <summary>
        /// Hides the background if the queue is empty.
        /// </summary>
        private void HidePopupPanel()
        {
            // Leaves the background up while popups remain queued, so the dark overlay does not
            // flicker between them.
            if (popupQueue.Count == 0)
                popupBackground.SetActive(false);
            else
                openPopup = true;
        }

        /// <summary>
        /// Queues the popup and requests an open; beforeOpen runs when this entry is opened.
        /// </summary>
        private static void Enqueue(Popup popup, System.Action beforeOpen)
        {
            popup.beforeOpen = beforeOpen;
            instance.popupQueue.Enqueue(popup);
            instance.openPopup = true;
        }

        /// <summary>
        /// Opens a HUPopup window with the passed delegate function and displays the 
        /// given arguments.
        /// </summary>
        public static void OpenHUPopup(HUPopupCallback callback, bool[] args)
        {
            // The callback lives on the shared popup object, so it is assigned only when this
            // entry is opened.
            Enqueue(new Popup(instance.huPopup, args), () => instance.huPopup.callback = callback);
        }

        /// <summary>
        /// Opens a TextInputPopup window with the passed delegate function and displays the
        /// given arguments.
        /// </summary>
		public static void OpenTextInputPopup(TextInputPopupCallback callback, bool[] args, string[] labels)
        {
            Enqueue(new Popup(instance.textInputPopup, args, labels), () => instance.textInputPopup.callback = callback);
        }

        /// <summary>
        /// Opens a ExitPopup window with the passed delegate function and displays the
        /// given arguments.
        /// </summary>
        public static void OpenExitPopup(ExitPopupCallback callback, bool[] args, string[] labels)
        {
            Enqueue(new Popup(instance.exitPopup, args, labels), () => instance.exitPopup.callback = callback);
        }

        public static void OpenExportPopup(ExportPopupCallback callback)
        {
            Enqueue(new Popup(instance.exportPopup), () => instance.exportPopup.callback = callback);
        }

        /// <summary>
        /// Extended function which queues an instance of LateralityPopup with the given callback
        /// and arguments.
        /// </summary>
        public static void OpenLateralityPopup(LateralityPopupCallback callback, bool[] args, string[] labels)
        {
            Enqueue(new Popup(instance.lateralityPopup, args, labels), () => instance.lateralityPopup.callback = callback);
        }

        /// <summary>
        /// Extended function which passes an instance of SolverLogPopup and given list contained
        /// in the Solver_Output.json file.
        /// </summary>
        public static void OpenSolverLogPopup(List<ParsedLogEntry> solverMessages, bool[] args = null, string[] labels = null)
        {
            // Defaults to a single true flag when no args are passed; the meaning of the flag lies
            // with SolverLogPopup.
            args = args ?? new bool[] { true };
            // A null list keeps the messages from the previous call instead of clearing them.
            if (solverMessages != null)
                instance.solverLogPopup.solverMessages = solverMessages;
            instance.popupQueue.Enqueue(new Popup(instance.solverLogPopup, args, labels));
            instance.openPopup = true;
        }

        public static void OpenModelChangePopup(ModelChangePopupCallback callback, params bool[] args) 
        {
            Enqueue(new Popup(instance.modelChangePopup, args), () => instance.modelChangePopup.callback = callback);
        }
    }
}
