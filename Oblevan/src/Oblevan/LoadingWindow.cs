/*
 * Shows a progress window with a title, a slider and a percent label. Run activates it at once,
 * while Stop, SetProgressValue and Reset only store values and raise flags. The next Update copies
 * those values into the UI and clears each flag, so several calls between frames collapse into the
 * last one.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Oblevan
{
    public class LoadingWindow : MonoBehaviour
    {
        // Data
        bool showLoader = false;
        bool hideLoader = false;

        bool updateProgress = false;

        string titleText = "";
        bool updateTitle = false;
        float progressValue = 0;

        // Serialized objects
        [SerializeField] Slider slider;
        [SerializeField] TextMeshProUGUI title;
        [SerializeField] TextMeshProUGUI percent;

        [SerializeField] Button cancelButton;


        private void Update()
        {
            if (hideLoader)
            {
                hideLoader = false;
                gameObject.SetActive(false);
            }

            if (updateProgress)
            {
                updateProgress = false;
                slider.value = progressValue;
                // Progress is a 0 to 1 fraction truncated to a whole percent: 0.756 shows as
                // "75%".
                percent.text = ((int)(progressValue * 100)).ToString() + "%";
            }

            if (updateTitle)
            {
                updateTitle = false;
                title.text = titleText.ToUpper();
            }
        }

        public void Run(string title, bool allowCanceling = true)
        {
            gameObject.SetActive(true);

            // The cancel button is shown or hidden anew on every Run.
            cancelButton.gameObject.SetActive(allowCanceling);

            // Progress and title are reset through the same flags, so the old text and value stay
            // visible until the next frame.
            Reset(title);
        }

        public void Stop()
        {
            hideLoader = true;
        }

        public void SetProgressValue(float value)
        {
            progressValue = value;
            updateProgress = true;
        }

        /// <summary>
        /// A null text keeps the current title and only zeros the progress.
        /// </summary>
        public void Reset(string text = null)
        {
            progressValue = 0;
            updateProgress = true;

            if (text != null)
            {
                titleText = text;
                updateTitle = true;
            }
        }
    }
}
