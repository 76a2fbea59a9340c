/*
 * Offers two export destinations and passes "Folder" or "PACS" to callback when one is clicked;
 * Open ignores its arguments and only shows the popup. Every way out raises OnExit and hides the
 * popup, but cancelling never calls callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Oblevan.UI
{
    public class ExportPopup : MonoBehaviour, IPopup
    {
        [SerializeField] private Button folderButton;
        [SerializeField] private Button pacsButton;
        [SerializeField] private Button cancelButton;

        public ExportPopupCallback callback;

        public event Action OnExit;

        public void Awake()
        {
            folderButton.onClick.AddListener(() => Confirm("Folder"));
            pacsButton.onClick.AddListener(() => Confirm("PACS"));

            cancelButton.onClick.AddListener(Close);
        }

        public void Open(bool[] arguments, string[] labels)
        {
            gameObject.SetActive(true);
        }

        public void Close()
        {
            OnExit.Invoke();
            gameObject.SetActive(false);
        }

        private void Confirm(string exportLocation)
        {
            OnExit.Invoke();
            gameObject.SetActive(false);

            callback.Invoke(exportLocation);
        }
    }
}
