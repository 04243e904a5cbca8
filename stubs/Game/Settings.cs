// Stand-in for the host battle game's settings screen, as the plug-in uses it: built hidden with the
// main menu, opened over it, closed by its BACK button (telling whoever listens), with a confirm
// popup on top while a reset is asked. Its one setting is full screen.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABS
{
    /// <summary>The settings screen under the menu's Canvas; Instance is the one the current menu built.</summary>
    public class SettingsMenu : MonoBehaviour
    {
        public static SettingsMenu Instance { get; private set; }
        GameObject _popup;

        public bool IsOpen => gameObject.activeSelf;
        public bool PopupOpen => IsOpen && _popup.activeSelf;
        public event Action Closed;

        void OnDestroy() { if (Instance == this) Instance = null; }

        public void Open() { gameObject.SetActive(true); }

        public void Close()
        {
            if (!IsOpen) return;
            _popup.SetActive(false);
            gameObject.SetActive(false);
            Closed?.Invoke();
        }

        internal static void Build(Transform canvas)
        {
            var page = new GameObject("Settings", typeof(RectTransform));
            page.transform.SetParent(canvas, false);
            var menu = Instance = page.AddComponent<SettingsMenu>();
            AddButton(page.transform, "FULLSCREEN", () => Screen.fullScreen = !Screen.fullScreen);
            AddButton(page.transform, "RESET", () => menu._popup.SetActive(true));
            AddButton(page.transform, "BACK", menu.Close);
            menu._popup = new GameObject("Popup", typeof(RectTransform));
            menu._popup.transform.SetParent(page.transform, false);
            AddButton(menu._popup.transform, "YES", () => { Screen.fullScreen = true; menu._popup.SetActive(false); });
            AddButton(menu._popup.transform, "NO", () => menu._popup.SetActive(false));
            menu._popup.SetActive(false);
            page.SetActive(false);
        }

        static void AddButton(Transform parent, string caption, UnityEngine.Events.UnityAction click)
        {
            var go = new GameObject(caption + "Button", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<Button>().onClick.AddListener(click);
            var label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(go.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = caption;
        }
    }
}
