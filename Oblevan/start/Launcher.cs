/*
 * Builds the launcher scene in code through Player's Root, Child, Set and Prefab calls and wires
 * the results into the launcher's controllers. Build first hands the chosen ProductInformation to
 * ProductManager. It then creates the other root objects and the canvas, followed by the product
 * selection and the login window. The shared overlays come last. Each string passed to Player.Set
 * names a field of the target component, as emailInput or updatePasswordButton do on
 * LoginController, so renaming such a field means changing its string here. GameObjects made for
 * fields mostly take the field's name as well.
 */
using Oblevan.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Oblevan
{
    /// <summary>
    /// The launcher scene as its scene file would hold it: the real components on their GameObjects,
    /// the serialized values they need and the prefabs their code instantiates. References left empty
    /// here are filled by the player (the scene's one object of the type, else a new child).
    /// </summary>
    public static class Launcher
    {
        public const string SceneName = "Launcher";

        /// <summary>
        /// The customer product as its ProductInformation asset holds it: the cloud build, neither the
        /// internal nor the demo build.
        /// </summary>
        public static ProductInformation CustomerProduct()
        {
            // CreateInstance makes the asset in memory only; nothing is saved to the project.
            ProductInformation product = ScriptableObject.CreateInstance<ProductInformation>();
            product.name = ProductName.Bonelogic;
            product.version = "2.1.0";
            product.build = string.Empty;
            product.solverSuffix = string.Empty;
            product.commonVersionNumber = "2.1.0";
            product.cloudBuild = true;
            return product;
        }

        public static void Build(ProductInformation product)
        {
            // The product is handed over on the same line that creates ProductManager, before any
            // other root exists.
            Player.Root<ProductManager>("ProductManager").productInformation = product;
            Player.Root<AppController>("AppController");
            Player.Root<ThreadSyncUtility>("ThreadSyncUtility");
            Player.Root<PathUtility>("PathUtility");
            Player.Root<EventSystem>("EventSystem");
            // Every window and overlay made below is placed under this canvas.
            Canvas canvas = Player.Root<Canvas>("Canvas");

            // The program selection: each product button lies under the cover that its licence removes.
            ProductController products = Player.Child<ProductController>(canvas, "ProductSelection");
            RectTransform window = Player.Child<RectTransform>(products, "ProgramSelectionWindow");
            Player.Set(products, "programSelectionWindow", window.gameObject);
            Player.Set(products, "selectionText", Text(window, "SelectionText", "Select a program"));
            ProductButton(products, window, "footAndAnkle", "Foot & Ankle");
            ProductButton(products, window, "handAndWrist", "Hand & Wrist");
            // The osteotomy module gets no button here; its cover lies over a text label instead.
            Player.Set(products, "osteotomyDisabler", Cover(Text(window, "OsteotomyModule", "Osteotomy module")));

            LoginController login = Player.Child<LoginController>(canvas, "LoginWindow");
            Player.Set(login, "emailInput", Input(login.gameObject, "emailInput", "E-mail"));
            Player.Set(login, "passwordInput", Input(login.gameObject, "passwordInput", "Password"));
            Player.Set(login, "loginButton", Button(login.gameObject, "loginButton", "Log in"));
            Player.Set(login, "resetPasswordButton", Button(login.gameObject, "resetPasswordButton", "Forgot password"));
            // The update panel is a child of the login window, and its input and button are
            // children of the panel, so deactivating the panel hides both.
            GameObject passwordUpdate = Player.Child<RectTransform>(login, "PasswordUpdatePanel").gameObject;
            Player.Set(login, "passwordUpdatePanel", passwordUpdate);
            Player.Set(login, "newPasswordInput", Input(passwordUpdate, "newPasswordInput", "New password"));
            Player.Set(login, "updatePasswordButton", Button(passwordUpdate, "updatePasswordButton", "Change password"));

            Overlays(canvas);
        }

        /// <summary>The status line, the notification banners and the popups, which every scene holds.</summary>
        internal static void Overlays(Canvas canvas)
        {
            StatusDisplay status = Player.Child<StatusDisplay>(canvas, "StatusDisplay");
            Player.Child<TextMeshProUGUI>(status, "Text");
            // Bar is a grandchild of StatusDisplay: it sits under LoadingIcon, which sits under
            // StatusDisplay.
            Player.Child<RectTransform>(Player.Child<AnimatedLoadingIcon>(status, "LoadingIcon"), "Bar");

            NotificationUtility notifications = Player.Child<NotificationUtility>(canvas, "Notifications");
            Player.Set(notifications, "notificationFiles", new[] { "Notifications.ini" });
            Player.Set(notifications, "errorNotification", Banner("ErrorBanner"));
            Player.Set(notifications, "warningNotification", Banner("WarningBanner"));
            Player.Set(notifications, "infoNotification", Banner("InfoBanner"));

            // The popups and their dark background start hidden.
            PopupUtility popups = Player.Child<PopupUtility>(canvas, "Popups");
            Player.Set(popups, "popupBackground", Player.Child<Image>(popups, "PopupBackground").gameObject);
            ExitPopup exit = Player.Child<ExitPopup>(popups, "ExitPopup");
            // Each button's GameObject takes the name of the field it fills and gets an Icon image
            // child.
            foreach (string field in new[] { "confirmButton", "cancelButton" })
            {
                Button button = Player.Child<Button>(exit, field);
                Player.Child<Image>(button, "Icon");
                Player.Set(exit, field, button);
            }
            Toggles(Player.Child<LateralityPopup>(popups, "LateralityPopup"), "leftToggle", "rightToggle");
            Toggles(Player.Child<ModelChangePopup>(popups, "ModelChangePopup"), "analyzedModelsToggle", "correctedModelsToggle");
            SolverLogPopup solverLog = Player.Child<SolverLogPopup>(popups, "SolverLogPopup");
            Player.Set(solverLog, "warningPrefab", Row("WarningRow"));
            Player.Set(solverLog, "errorPrefab", Row("ErrorRow"));
            Player.Child<HUPopup>(popups, "HUPopup");
            Player.Child<TextInputPopup>(popups, "TextInputPopup");
            Player.Child<ExportPopup>(popups, "ExportPopup");
            // The loop runs after every popup exists, so each child of Popups is deactivated,
            // PopupBackground included; a popup added after this loop would start active.
            foreach (Transform popup in popups.transform)
                popup.gameObject.SetActive(false);
        }

        private static TextMeshProUGUI Text(Component parent, string name, string text)
        {
            TextMeshProUGUI label = Player.Child<TextMeshProUGUI>(parent, name);
            label.text = text;
            return label;
        }

        internal static Button Button(GameObject parent, string name, string text)
        {
            Button button = Player.Child<Button>(parent, name);
            // GetComponentInChildren searches the button itself and then its children, and the
            // first TextMeshProUGUI found becomes the label. If there is none, setting text throws
            // a NullReferenceException.
            button.GetComponentInChildren<TextMeshProUGUI>().text = text;
            return button;
        }

        private static TMP_InputField Input(GameObject parent, string name, string placeholder)
        {
            TMP_InputField input = Player.Child<TMP_InputField>(parent, name);
            // TMP_InputField.placeholder is typed as a Graphic, so its TextMeshProUGUI component
            // is fetched to set the hint text.
            input.placeholder.GetComponent<TextMeshProUGUI>().text = placeholder;
            return input;
        }

        private static void ProductButton(ProductController products, Component window, string product, string text)
        {
            // For "footAndAnkle" this makes a button named footAndAnkleButton, stored in the field
            // of that name, and a Disabler cover under it, stored in footAndAnkleDisabler.
            Button button = Button(window.gameObject, product + "Button", text);
            Player.Set(products, product + "Button", button);
            Player.Set(products, product + "Disabler", Cover(button));
        }

        /// <summary>
        /// A full-size image over the target that catches its clicks, as a disabling cover does.
        /// </summary>
        internal static GameObject Cover(Component target)
        {
            // Every cover is named Disabler, so covers are told apart only by their parents.
            // Setting anchorMin to (0,0) and anchorMax to (1,1) stretches the cover over its
            // parent's rectangle.
            Image cover = Player.Child<Image>(target, "Disabler");
            cover.rectTransform.anchorMin = Vector2.zero;
            cover.rectTransform.anchorMax = Vector2.one;
            return cover.gameObject;
        }

        private static Banner Banner(string name)
        {
            Banner banner = Player.Prefab<Banner>(name);
            // The Image goes on the prefab's root object, beside the Banner component.
            banner.gameObject.AddComponent<Image>();
            return banner;
        }

        private static GameObject Row(string name)
        {
            // Each row prefab gets one Text child, and its root GameObject is what the popup's
            // field receives.
            RectTransform row = Player.Prefab<RectTransform>(name);
            Player.Child<TextMeshProUGUI>(row, "Text");
            return row.gameObject;
        }

        /// <summary>
        /// Two toggles of one group, so that one side is chosen at a time.
        /// </summary>
        private static void Toggles(Component popup, string first, string second)
        {
            // The group sits on the popup object itself, and both toggles join it before they are
            // stored in the fields named by first and second.
            ToggleGroup group = popup.gameObject.AddComponent<ToggleGroup>();
            foreach (string field in new[] { first, second })
            {
                Toggle toggle = Player.Child<Toggle>(popup, field);
                toggle.group = group;
                Player.Set(popup, field, toggle);
            }
        }
    }
}
