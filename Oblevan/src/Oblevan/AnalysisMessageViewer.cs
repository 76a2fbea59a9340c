/*
 * Shows error and warning counts from a list of parsed log entries and raises an event when its
 * click area is pressed. Initialize wires the button and caches the two count labels, so it has to
 * run before SetMessageCounts. SetMessageCounts tallies the entries, hides the whole viewer when
 * both counts are zero, and otherwise shows only the groups whose count is above zero.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan
{
    public class AnalysisMessageViewer : MonoBehaviour
    {
        [SerializeField]
        private Button clickArea;
        [SerializeField]
        private GameObject errorCountGroup;
        [SerializeField]
        private GameObject warningCountGroup;

        private TextMeshProUGUI errorCountText;
        private TextMeshProUGUI warningCountText;

        /// <summary>
        /// Raised on each click of clickArea; the listener is added in Initialize, so nothing fires
        /// before that call.
        /// </summary>
        public event Action ViewMessages;

        public void Initialize()
        {
            clickArea.onClick.AddListener(() =>
            {
                ViewMessages?.Invoke();
                return;
            });
            // The labels are looked up once here and reused by SetMessageCounts, which would hit
            // null labels if this had not run.
            errorCountText = errorCountGroup.GetComponentInChildren<TextMeshProUGUI>();
            warningCountText = warningCountGroup.GetComponentInChildren<TextMeshProUGUI>();
        }

        public void SetMessageCounts(List<ParsedLogEntry> analysisMessages)
        {
            var errorCount = 0;
            var warningCount = 0;
            // Only Error and Warning entries are counted; entries of any other type do not affect
            // either count. An empty list gives zero for both.
            foreach(var message in analysisMessages)
            {
                if (message.MessageType == MessageType.Error)
                {
                    errorCount++;
                }
                else if (message.MessageType == MessageType.Warning)
                {
                    warningCount++;
                }
            }
            // With nothing to report, the viewer object is deactivated and the group states are
            // left as they were.
            if(errorCount == 0 && warningCount == 0)
            {
                SetVisible(false);
                return;
            }
            SetVisible(true);
            if(errorCount > 0)
            {
                errorCountGroup.SetActive(true);
                errorCountText.text = errorCount.ToString();
            }
            else
            {
                // Groups switched off here are switched back on by later calls where the count is above zero.
                errorCountGroup.SetActive(false);
            }
            if(warningCount > 0)
            {
                warningCountGroup.SetActive(true);
                warningCountText.text = warningCount.ToString();
            }
            else
            {
                warningCountGroup.SetActive(false);
            }
        }

        public void SetVisible(bool value)
        {
            gameObject.SetActive(value);
        }
    }
}
