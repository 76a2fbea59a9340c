/*
 * Lists the solver's warnings and errors as rows and sums them up in the header. Open closes at
 * once when solverMessages is empty. With arguments[0] true it rebuilds the rows from the list,
 * counts them, writes title and description, shows the popup and starts a coroutine that picks the
 * list's height mode; with arguments[0] false it shows the rows already built. Both buttons hide
 * the popup and then raise OnExit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Oblevan.UI
{
    public class SolverLogPopup : MonoBehaviour, IPopup
    {
        [SerializeField]
        private Button confirmButton;
        [SerializeField]
        private Button closeButton;
        [SerializeField]
        private TextMeshProUGUI titleText;
        [SerializeField]
        private TextMeshProUGUI descriptionText;
        [SerializeField]
        private Transform messagesParent;
        [SerializeField]
        private LayoutElement messagesViewport;
        [SerializeField]
        private VerticalLayoutGroup autoHeight;
        [SerializeField]
        private GameObject warningPrefab;
        [SerializeField]
        private GameObject errorPrefab;

        /// <summary>
        /// Public and never filled here; only Error and Warning entries become rows, and any other
        /// type is skipped and not counted.
        /// </summary>
        public List<ParsedLogEntry> solverMessages = new List<ParsedLogEntry>();

        public event Action OnExit;

        public void Awake()
        {
            closeButton.onClick.AddListener(() => { Close(); });
            confirmButton.onClick.AddListener(() => { Confirm(); });
        }
        /// <summary>
        /// Display the popup
        /// </summary>
        /// <param name="arguments">arguments[0] indicates whether to rebuild the message list</param>
        public void Open(bool[] arguments, string[] labels)
        {
            int warnings = 0;
            int errors = 0;

            if (solverMessages.Count > 0)
            {
                if (arguments[0] == true && solverMessages.Count > 0)
                {
                    // Old rows are destroyed before new ones are added; Destroy takes effect at
                    // the end of the frame.
                    ClearMessages();
                    foreach (ParsedLogEntry entry in solverMessages)
                    {
                        if (entry.MessageType == MessageType.Error)
                        {
                            var obj = Instantiate(errorPrefab);
                            obj.transform.SetParent(messagesParent);
                            // SetParent keeps the world scale by default, so the local scale is
                            // reset to match the parent.
                            obj.transform.localScale = new Vector3(1, 1, 1);
                            obj.GetComponentInChildren<TextMeshProUGUI>().text = $"ERROR: {entry.Message}";
                            errors++;
                        }
                        else if (entry.MessageType == MessageType.Warning)
                        {
                            var obj = Instantiate(warningPrefab);
                            obj.transform.SetParent(messagesParent);
                            obj.transform.localScale = new Vector3(1, 1, 1);
                            obj.GetComponentInChildren<TextMeshProUGUI>().text = $"WARNING: {entry.Message}";
                            warnings++;
                        }
                    }

                    // A rebuild that finds neither errors nor warnings closes the popup instead of
                    // showing an empty list.
                    if (warnings > 0 || errors > 0)
                    {
                        titleText.text = labels.Length > 0 ? labels[0].ToUpper() : "ANALYSIS COMPLETE";
                        // E.g. 2 errors and 1 warning with no labels give "Analyzer finished with
                        // 2 errors and 1 warning"; with only 3 warnings the separator is empty and
                        // the text ends with "3 warnings".
                        string errText = errors > 0 ? errors > 1 ? $"{errors} errors" : $"{errors} error" : string.Empty;
                        string warnText = warnings > 0 ? warnings > 1 ? $"{warnings} warnings" : $"{warnings} warning" : string.Empty;
                        string separator = (warnings > 0 && errors > 0) ? " and " : string.Empty;
                        string initLabel = labels.Length > 1 ? labels[1] + " " : "Analyzer finished with ";
                        descriptionText.text = initLabel + errText + separator + warnText;

                        // Activated before StartCoroutine, which cannot start a coroutine on an
                        // inactive object.
                        gameObject.SetActive(true);

                        StartCoroutine(RebuildMessagesLayout());
                    }
                    else
                    {
                        Close();
                    }
                }
                else
                {
                    gameObject.SetActive(true);
                }
            }
            else
            {
                Close();
            }
        }

        private IEnumerator RebuildMessagesLayout()
        {
            // two coroutine frames required, one for Content object and one for MessagesParent
            yield return null;
            // The destroyed rows are gone by now, so the measured height covers only the new rows.
            LayoutRebuilder.ForceRebuildLayoutImmediate(messagesParent.gameObject.GetComponent<RectTransform>());
            // Content taller than the viewport's preferred height switches to the fixed-height
            // viewport element; shorter content lets the layout group size itself to the rows.
            if (messagesParent.GetComponent<RectTransform>().rect.height > messagesViewport.preferredHeight)
            {
                autoHeight.enabled = false;
                messagesViewport.enabled = true;
            }
            else
            {
                autoHeight.enabled = true;
                messagesViewport.enabled = false;
            }
        }

        private void ClearMessages()
        {
            foreach (Transform child in messagesParent)
            {
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Close the popup
        /// </summary>
        public void Close()
        {
            gameObject.SetActive(false);
            OnExit();
        }

        private void Confirm()
        {
            gameObject.SetActive(false);
            OnExit();
        }
    }

}
