/*
 * Shows notifications across the scene. Awake stores the single instance and loads named message
 * templates from .ini files. The static Issue methods look a template up by name, fill its '$'
 * placeholders, log the text, and show it as a banner unless a banner with the same text is
 * already up. Banners are spawned from prefabs under a notification area and listed until
 * confirmed, and that list is what the duplicate check reads. Notification carries the text plus
 * an optional action and its label, and compares by message. The static methods need instance, so
 * they only work after Awake.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Oblevan
{
    public class NotificationUtility : MonoBehaviour
    {
        /// <summary>
        /// Each Awake overwrites this, and every static method throws a NullReferenceException
        /// before one has run.
        /// </summary>
        private static NotificationUtility instance;

        [SerializeField] private GameObject notificationArea;
        [SerializeField] private UI.Banner errorNotification;
        [SerializeField] private UI.Banner warningNotification;
        [SerializeField] private UI.Banner infoNotification;
        /// <summary>
        /// Names are resolved under Application.dataPath/Utilities.
        /// </summary>
        [SerializeField, Tooltip(".ini files need to be located in the Utilities folder")] private string[] notificationFiles;

        /// <summary>
        /// These dictionaries are keyed by notification name and filled from the Information,
        /// Warning and Error sections; the action dictionary holds a (message, action label) pair.
        /// </summary>
        private readonly Dictionary<string, string> informationNotifications = new Dictionary<string, string>();
        private readonly Dictionary<string, string> warningNotifications = new Dictionary<string, string>();
        private readonly Dictionary<string, string> errorNotifications = new Dictionary<string, string>();
        private readonly Dictionary<string, Tuple<string, string>> actionInformationNotifications = new Dictionary<string, Tuple<string, string>>();
        /// <summary>
        /// Banners on screen, from ShowNotification until they are confirmed; used to drop
        /// duplicates.
        /// </summary>
        private List<UI.Banner> activeNotifications = new List<UI.Banner>();

        void Awake()
        {
            instance = this;

            // Loading in Awake has the templates ready before any Start method runs on objects
            // present at scene load.
            ParseNotificationsFromFile();
        }

        public static void IssueError(string name, string[] args = null)
        {
            // Throws a KeyNotFoundException when the name is missing from the Error section.
            Notification error = new Notification(instance.errorNotifications[name]);

            if(args != null)
            {
                int argCount = 0;
                for (int i = 0; i < error.message.Length; i++)
                {
                    // Each '$' is replaced left to right by the next argument: "Loaded $ of $"
                    // with {"3","5"} gives "Loaded 3 of 5". More '$' than arguments throws an
                    // IndexOutOfRangeException; extra arguments are ignored. Scanning continues
                    // into the inserted text.
                    if(error.message[i] == '$') { error.message = error.message.Remove(i,1).Insert(i,args[argCount++]); }
                }
            }

            // Compared without regard to case against the banners on screen; a duplicate is
            // neither logged nor shown.
            if (IsNotificationVisible(error.message)) { return; }

            Debug.LogError(error.message);
            // The banner is made inside the callback handed to ThreadSyncUtility.Synchronize; the
            // duplicate check above already ran on the caller's thread.
            ThreadSyncUtility.Synchronize(() => ShowNotification(instance.errorNotification, error));
        }

        public static void IssueError(string name, string arg)
        {
            Notification error = new Notification(instance.errorNotifications[name]);
            // Every '$' gets the same argument: "$ of $" with "x" gives "x of x".
            error.message = error.message.Replace("$",arg);

            if (IsNotificationVisible(error.message)) { return; }

            Debug.LogError(error.message);
            ThreadSyncUtility.Synchronize(() => ShowNotification(instance.errorNotification, error));
        }

        public static void IssueWarning(string name, string[] args = null)
        {
            // Same steps as IssueError, using the Warning templates, LogWarning and the warning
            // banner prefab.
            Notification warning = new Notification(instance.warningNotifications[name]);

            if (args != null)
            {
                int argCount = 0;
                for (int i = 0; i < warning.message.Length; i++)
                {
                    if (warning.message[i] == '$') { warning.message = warning.message.Remove(i, 1).Insert(i, args[argCount++]); }
                }
            }

            if (IsNotificationVisible(warning.message)) { return; }

            Debug.LogWarning(warning.message);
            ThreadSyncUtility.Synchronize(() => ShowNotification(instance.warningNotification, warning));
        }

        public static void IssueWarning(string name, string arg)
        {
            Notification warning = new Notification(instance.warningNotifications[name]);
            warning.message = warning.message.Replace("$", arg);

            if (IsNotificationVisible(warning.message)) { return; }

            Debug.LogWarning(warning.message);
            ThreadSyncUtility.Synchronize(() => ShowNotification(instance.warningNotification, warning));
        }

        public static void IssueInformation(string name, string[] args = null, Action action = null)
        {
            // With no action, the name is looked up in the Information section; otherwise it is
            // looked up in InformationWithAction, whose entry also carries the action label.
            Notification information = action == null ? new Notification(instance.informationNotifications[name]) : new Notification(instance.actionInformationNotifications[name], action);

            if (args != null)
            {
                int argCount = 0;
                for (int i = 0; i < information.message.Length; i++)
                {
                    if (information.message[i] == '$') { information.message = information.message.Remove(i, 1).Insert(i, args[argCount++]); }
                }
            }

            if (IsNotificationVisible(information.message)) { return; }

            Debug.Log(information.message);
            ThreadSyncUtility.Synchronize(() => ShowNotification(instance.infoNotification, information));
        }

        public static void IssueInformation(string name, string arg, Action action = null)
        {
            Notification information = action == null ? new Notification(instance.informationNotifications[name]) : new Notification(instance.actionInformationNotifications[name], action);
            information.message = information.message.Replace("$", arg);

            if (IsNotificationVisible(information.message)) { return; }

            Debug.Log(information.message);
            ThreadSyncUtility.Synchronize(() => ShowNotification(instance.infoNotification, information));
        }

        private static void ShowNotification(UI.Banner type, Notification notification)
        {
            // Instantiate copies the banner prefab as a child of notificationArea.
            UI.Banner notificationBanner = Instantiate(type, instance.notificationArea.transform);
            notificationBanner.Show(notification);

            instance.activeNotifications.Add(notificationBanner);

            // The message counts as visible until this handler removes the banner from the list.
            notificationBanner.OnConfirm += () => { instance.activeNotifications.Remove(notificationBanner); Destroy(notificationBanner.gameObject); };
        }

        private static bool IsNotificationVisible(string message)
        {
            foreach(var item in instance.activeNotifications)
            {
                // OrdinalIgnoreCase treats "Saved" and "SAVED" as the same message.
                if (item.GetText().Equals(message, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        public static void Clear()
        {
            foreach (Transform t in instance.notificationArea.transform)
            {
                // Every child of the area must carry a Banner, or GetComponent gives null and
                // Confirm throws.
                t.gameObject.GetComponent<UI.Banner>().Confirm();
            }
        }

        private void ParseNotificationsFromFile()
        {
            // Reassigned for each file; the local functions capture the variable, so they read the
            // current file's lines.
            string[] notifications = Array.Empty<string>();

            void ReadNotificationSection(Dictionary<string, string> sectionNotifications, string section)
            {
                // The header must match exactly, for example "[Warning]"; a line with extra spaces
                // around it is not found.
                int informationStart = Array.FindIndex(notifications, x => x.Equals(string.Format("[{0}]", section)));
                if (informationStart == -1) { Debug.LogWarning(string.Format("{0} section not found in notifications.inis", section)); return; }

                int fileMax = notifications.Length - 1;

                informationStart++;
                // A section ends at the first empty line or at the end of the file;
                // whitespace-only lines do not end it and are skipped below.
                while (informationStart <= fileMax && !string.IsNullOrEmpty(notifications[informationStart]))
                {
                    string line = notifications[informationStart];
                    if (line.StartsWith(";") || string.IsNullOrWhiteSpace(line)) { informationStart++; continue; }

                    // The name is everything before the first '=', untrimmed: "Saved = File saved"
                    // gives the name "Saved " and the message "File saved". A line without '='
                    // throws an ArgumentOutOfRangeException, and a name added twice, even from
                    // another file, throws an ArgumentException.
                    string nameLine = line.Substring(0, line.IndexOf('='));
                    string messageLine = line.Substring(line.IndexOf('=') + 1).Trim();

                    /*
                        Sections:
                            - Name (The name of the notification)
                            - Message (The text to show for the notification.)
                    */

                    sectionNotifications.Add(nameLine, messageLine);
                    informationStart++;
                }
            }

            void ReadActionNotificationSection(Dictionary<string, Tuple<string, string>> actionSectionNotifications, string section)
            {
                int informationStart = Array.FindIndex(notifications, x => x.Equals(string.Format("[{0}]", section)));
                if (informationStart == -1) { Debug.LogWarning(string.Format("{0} section not found in notifications.inis", section)); return; }

                informationStart++;

                string line = notifications[informationStart];
                // Unlike ReadNotificationSection, line is read before the test, so an empty line
                // is first consumed by the skip below and ends the loop on the next check.
                while (!string.IsNullOrEmpty(line) && informationStart < notifications.Length)
                {
                    line = notifications[informationStart];

                    if (line.StartsWith(";") || string.IsNullOrWhiteSpace(line)) { informationStart++; continue; }

                    string nameLine = line.Substring(0, line.IndexOf('='));
                    // Lines have the form name=message€label, so "Open=File ready€Show" gives
                    // "Open" and ("File ready", "Show"); '€' must follow '='. ReadAllLines decodes
                    // as UTF-8 unless a byte order mark says otherwise, so the '€' must be stored
                    // that way.
                    string messageLine = line.Substring(line.IndexOf('=') + 1, line.IndexOf('€') - line.IndexOf('=') - 1).Trim();
                    string actionLine = line.Substring(line.IndexOf('€') + 1).Trim();

                    /*
                        Sections:
                            - Name (The name of the notification)
                            - Message (The text to show for the notification.)
                    */

                    actionSectionNotifications.Add(nameLine, new Tuple<string, string>(messageLine, actionLine));
                    informationStart++;
                }
            }

            // Files are parsed in order into the same dictionaries. A missing section only logs a
            // warning, while a missing file makes ReadAllLines throw.
            foreach (var file in notificationFiles)
            {
                string filePath = Path.Combine(Application.dataPath, "Utilities", file);
                notifications = File.ReadAllLines(filePath);

                ReadNotificationSection(informationNotifications, "Information");
                ReadNotificationSection(warningNotifications, "Warning");
                ReadNotificationSection(errorNotifications, "Error");
                ReadActionNotificationSection(actionInformationNotifications, "InformationWithAction");
            }
        }
    }

    public class Notification
    {
        public string message;

        public string actionName;
        public Action action;

        public Notification(string message)
        {
            this.message = message;
        }

        /// <summary>
        /// Item1 is the message and Item2 the label read after '€'.
        /// </summary>
        public Notification(Tuple<string, string> messages, Action action)
        {
            message = messages.Item1;
            actionName = messages.Item2;
            this.action = action;
        }

        /// <summary>
        /// Two notifications are equal only when they have the same runtime type and messages equal
        /// with case counted, unlike the duplicate check in IsNotificationVisible, which ignores
        /// case; GetHashCode uses the message as well, so it agrees with Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            if ((obj == null) || !GetType().Equals(obj.GetType())) { return false; }
            else { return message.Equals(((Notification)obj).message); }
        }

        public override int GetHashCode()
        {
            return message.GetHashCode();
        }
    }
}
