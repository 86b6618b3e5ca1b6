/*
 * Adds a "Saved passwords" button to the game's join panel, plus a hidden panel that lists the
 * plug-in's saved servers. While the plug-in is enabled, Update polls for the join panel at most
 * four times a second and builds both once per join panel. The button toggles the panel. Each
 * opening, and each Plugin.Changed event while the panel is shown, replaces all rows with fresh
 * ones built from Plugin.Entries. A row's Save button passes the typed name and password to
 * Plugin.Edit, and its Forget button passes the entry's key to Plugin.Forget.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SavedServerPasswords
{
    // The "Saved passwords" button on the join screen and the panel it opens:
    // one row per saved server to rename it, change its password or forget it.
    // Built in code like RememberCheckbox; an exception only disables this component.
    public class SavedPasswordsUI : MonoBehaviour
    {
        /// <summary>
        /// Scan tells whether a join panel already has its controls by finding a child with this
        /// name, so the name must stay unique.
        /// </summary>
        const string ButtonName = "SSP_SavedPasswordsButton";
        const string PanelName = "SSP_SavedPasswords";

        /// <summary>
        /// Unscaled time before which Update skips scanning; it starts at 0, so the first frame
        /// scans.
        /// </summary>
        float _nextScan;
        /// <summary>
        /// Null until Scan builds the panel, and Rebuild does nothing while it is null.
        /// </summary>
        GameObject _panel;
        GameObject _rows;
        Font _font;

        /// <summary>
        /// Plugin.Changed is a static event, so unsubscribing in OnDestroy stops it from calling
        /// Rebuild on a destroyed component.
        /// </summary>
        void Awake() { Plugin.Changed += Rebuild; }
        void OnDestroy() { Plugin.Changed -= Rebuild; }

        void Update()
        {
            // unscaledTime ignores Time.timeScale. With 0.1 s frames, scans run at 0.1, 0.4 and
            // 0.7 s, which is every third frame. Disabling the plug-in stops new builds but leaves
            // a built button in place.
            if (Time.unscaledTime < _nextScan || !Plugin.Enabled.Value) return;
            _nextScan = Time.unscaledTime + 0.25f;

            try { Scan(); }
            catch (Exception e) { Plugin.Log.LogError("Saved passwords screen failed, disabling it: " + e); enabled = false; }
        }

        void Scan()
        {
            // The join screen is looked up by name; the button is built once.
            var join = FejdStartup.instance == null ? null : RememberCheckbox.FindDeep(FejdStartup.instance.transform, "JoinPanel");
            // Returns until the join panel is active, and again once it holds the button, so the
            // controls are built once per join panel.
            if (join == null || !join.gameObject.activeInHierarchy || RememberCheckbox.FindDeep(join, ButtonName) != null) return;

            // Every label made later uses this font, including the rows built after the panel
            // opens.
            _font = RememberCheckbox.PickFont(join);
            var button = AddButton(join.gameObject, ButtonName, 0, 200, "Saved passwords", TogglePanel);
            // The offsets from the .cfg shift the button; with ButtonOffsetX = 12 and a Y offset
            // of 0, it sits at (32, -200).
            button.anchoredPosition = new Vector2(20 + Plugin.ButtonOffsetX.Value, -200 + Plugin.ButtonOffsetY.Value);

            // The panel is 720 by 400 and centred on the join panel. It stays hidden until the
            // button is clicked.
            var panel = RememberCheckbox.NewChild(join.gameObject, PanelName, new Vector2(720, 400));
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.85f);
            _panel = panel.gameObject;
            _panel.SetActive(false);
            Plugin.Log.LogInfo("Added the Saved passwords button to the join screen");
        }

        void TogglePanel()
        {
            // Rebuild runs after the flip, so it fills the panel when the panel opens and returns
            // at once when it closes.
            _panel.SetActive(!_panel.activeSelf);
            Rebuild();
        }

        // Rows for the store as it is now, in its order.
        void Rebuild()
        {
            // While the panel is closed, store changes build nothing; the next opening rebuilds
            // from the current store.
            if (_panel == null || !_panel.activeSelf) return;
            // The whole row container is replaced rather than updated, so rows of forgotten
            // entries disappear.
            if (_rows != null) Destroy(_rows);
            _rows = RememberCheckbox.NewChild(_panel, "SSP_Rows", Vector2.zero).gameObject;

            var entries = Plugin.Entries;
            // An empty store still shows one row, with a label in row 0's position.
            if (entries.Count == 0) AddLabel(Row(0), "No saved passwords");
            for (int i = 0; i < entries.Count; i++)
            {
                // e is declared inside the loop, so each row's Save and Forget lambdas capture
                // their own entry.
                var e = entries[i];
                var row = Row(i);
                AddLabel(Cell(row, "Label", 10, 200).gameObject, e.Label);
                // The row index in these names is how callers find a row's fields and buttons.
                var name = AddInput(row, "SSP_Name_" + i, 220, e.Name, InputField.ContentType.Standard);
                // The password field starts empty, so a saved password is never shown.
                var password = AddInput(row, "SSP_Password_" + i, 390, "", InputField.ContentType.Password);
                // An empty password keeps the saved one; an empty name shows the endpoint again.
                AddButton(row, "SSP_Save_" + i, 540, 70, "Save", () => Plugin.Edit(e, name.text, password.text));
                // Neither button calls Rebuild; the rows are refreshed only through the
                // Plugin.Changed subscription.
                AddButton(row, "SSP_Forget_" + i, 620, 70, "Forget", () => Plugin.Forget(e.Key));
            }
        }

        GameObject Row(int i)
        {
            var row = RememberCheckbox.NewChild(_rows, "SSP_Row_" + i, new Vector2(700, 32));
            row.anchorMin = row.anchorMax = row.pivot = new Vector2(0.5f, 1);
            // Rows hang from the panel's top centre, 40 px apart and starting 10 px down. Row 2
            // spans y -90 to -122, and rows 0 to 8 fit in the 400 px panel.
            row.anchoredPosition = new Vector2(0, -10 - 40 * i);
            return row.gameObject;
        }

        // One element of a row or panel, `x` pixels from its left edge.
        static RectTransform Cell(GameObject parent, string name, float x, float width)
        {
            var rt = RememberCheckbox.NewChild(parent, name, new Vector2(width, 28));
            // Anchored and pivoted at the parent's left middle, the 28 px cell is centred
            // vertically in a 32 px row.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0);
            return rt;
        }

        Text AddLabel(GameObject parent, string text)
        {
            var label = RememberCheckbox.NewChild(parent, "Text", Vector2.zero);
            label.anchorMin = Vector2.zero;
            // Anchors from 0 to 1 with a zero size stretch the label over its whole parent.
            label.anchorMax = Vector2.one;
            var t = label.gameObject.AddComponent<Text>();
            t.text = text;
            t.alignment = TextAnchor.MiddleLeft;
            t.color = Color.white;
            t.fontSize = 16;
            t.font = _font;
            // Raycasts pass through the label, so clicks reach the button or input field under it.
            t.raycastTarget = false;
            return t;
        }

        InputField AddInput(GameObject row, string name, float x, string text, InputField.ContentType type)
        {
            var rt = Cell(row, name, x, 160);
            rt.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0.1f);
            var input = rt.gameObject.AddComponent<InputField>();
            // uGUI shows what is typed through a Text child.
            input.textComponent = AddLabel(rt.gameObject, "");
            input.contentType = type;
            // A null name becomes an empty field.
            input.text = text ?? "";
            return input;
        }

        RectTransform AddButton(GameObject parent, string name, float x, float width, string caption, UnityAction onClick)
        {
            var rt = Cell(parent, name, x, width);
            var image = rt.gameObject.AddComponent<Image>();
            image.color = new Color(0, 0, 0, 0.7f);
            AddLabel(rt.gameObject, caption).alignment = TextAnchor.MiddleCenter;
            var button = rt.gameObject.AddComponent<Button>();
            // The button's transitions tint this background image rather than the caption.
            button.targetGraphic = image;
            button.onClick.AddListener(onClick);
            return rt;
        }
    }
}
