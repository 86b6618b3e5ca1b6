/*
 * Polls the scene four times a second for an input field that looks like the server password
 * prompt and places a "Remember password" toggle beneath it, bound to Plugin.Remember. Scan takes
 * the first active candidate that lies under ZNet's password dialog, is a password-type field, or
 * has a text mentioning "password" within three parent levels, after skipping the join screen's
 * password field, the server search box, anything under JoinPanel and this mod's own SSP_ objects.
 * A field whose parent already holds the toggle is passed over, and at most one toggle is built
 * per scan. Legacy InputField and TextMeshPro fields are both handled, the latter through
 * reflection, and SetFirstInputText also serves the auto-send patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SavedServerPasswords
{
    // Appears below the password field of the dialog shown when a server
    // demands a password. Every reference is looked up at run time, and an
    // exception while doing so only disables this component.
    public class RememberCheckbox : MonoBehaviour
    {
        /// <summary>
        /// Resolved once by name; null when TextMeshPro is not loaded, in which case only legacy
        /// InputField components are found and written.
        /// </summary>
        static readonly Type TmpInputType = AccessTools.TypeByName("TMPro.TMP_InputField");
        /// <summary>
        /// FindDeep uses this name to detect a toggle already built, and its SSP_ prefix makes Scan
        /// and HasPasswordLabelNearby ignore the toggle's own parts.
        /// </summary>
        const string ObjectName = "SSP_RememberPassword";

        float _nextScan;
        bool _noFieldLogged;

        void Update()
        {
            // Unscaled time keeps polling going while game time is paused or slowed; the 0.25 s
            // step gives four scans a second.
            if (Time.unscaledTime < _nextScan || !Plugin.Enabled.Value) return;
            _nextScan = Time.unscaledTime + 0.25f;

            try { Scan(); }
            catch (Exception e) { Plugin.Log.LogError("Checkbox injection failed, disabling it: " + e); enabled = false; }
        }

        /// <summary>
        /// Hierarchy paths of fields already reported as unmatched, so each one is logged only
        /// once.
        /// </summary>
        readonly HashSet<string> _seen = new HashSet<string>();

        void Scan()
        {
            // The password dialog is a private field on ZNet. An active input field
            // that is not the FejdStartup server password field is a candidate.
            Transform dialog = null;
            if (ZNet.instance != null)
                dialog = AccessTools.Field(typeof(ZNet), "m_passwordDialog")?.GetValue(ZNet.instance) as Transform;
            bool dialogOpen = dialog != null && dialog.gameObject.activeInHierarchy;

            object serverField = null;
            if (FejdStartup.instance != null)
                serverField = AccessTools.Field(typeof(FejdStartup), "m_serverPassword")?.GetValue(FejdStartup.instance);

            foreach (var input in AllInputs())
            {
                // The join screen's own server password field never gets the toggle.
                if (ReferenceEquals(input, serverField)) continue;
                if (!input.gameObject.activeInHierarchy) continue;
                // FilterField is the server list search.
                if (input.name == "FilterField") continue;
                // Skip objects this mod created.
                if (input.name.StartsWith("SSP_")) continue;
                // InsideNamed also returns true for any ancestor whose name starts with SSP_.
                if (InsideNamed(input.transform, "JoinPanel")) continue;

                bool inDialog = dialogOpen && input.transform.IsChildOf(dialog);
                // Passing any one of the three tests is enough; a field failing all three is
                // logged once and skipped.
                if (!inDialog && !IsPasswordType(input) && !HasPasswordLabelNearby(input.transform)) { LogOnce(input); continue; }

                // Searches every subtree under the field's parent, inactive ones included, so a
                // toggle built earlier is not duplicated.
                if (FindDeep(input.transform.parent, ObjectName) != null) continue;
                Plugin.Log.LogInfo("Adding Remember checkbox to " + input.GetType().Name + " '" + input.name + "' (dialog match: " + inDialog + ")");

                // Only the first matching field is handled; any other waits for the next scan.
                Build((RectTransform)input.transform);
                return;
            }
            // Only a dialog whose field we could not identify is worth reporting;
            // otherwise this would fire on every scan.
            if (!_noFieldLogged && dialogOpen) { _noFieldLogged = true; Plugin.Log.LogWarning("Password dialog is open but no input field was found under it."); }
        }

        void LogOnce(Component input)
        {
            string path = input.name;
            // Builds the full hierarchy path, such as "Canvas/Dialog/Input", which is the key for
            // _seen.
            for (var t = input.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
            if (_seen.Add(path)) Plugin.Log.LogInfo("Input field not matched as password prompt: " + input.GetType().Name + " " + path);
        }

        // Name-independent fallback for when ZNet's dialog reference breaks.
        static bool HasPasswordLabelNearby(Transform input)
        {
            // Checks the parent, grandparent and great-grandparent, looking at every active
            // component in each subtree that has a string text property.
            Transform up = input.parent;
            for (int u = 0; up != null && u < 3; u++, up = up.parent)
            {
                foreach (var txt in up.GetComponentsInChildren<Component>(false))
                {
                    var prop = txt == null ? null : txt.GetType().GetProperty("text");
                    if (prop == null || prop.PropertyType != typeof(string)) continue;
                    // Input fields are skipped because their text is typed content, not a label.
                    if (txt is InputField || txt.GetType().Name.Contains("InputField")) continue;
                    // GetComponentInParent includes the component's own object, so text on a
                    // button or inside one is ignored.
                    if (txt.GetComponentInParent<Button>() != null) continue;
                    if (InsideNamed(txt.transform, "SSP_")) continue;
                    var s = prop.GetValue(txt, null) as string;
                    // The match is case-insensitive, so "Password" and "PASSWORD" both count.
                    if (s != null && s.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            return false;
        }

        // The dialog's input field may be a TextMeshPro input field rather than
        // legacy uGUI, so writing into it goes through this.
        internal static bool SetFirstInputText(Transform root, string text)
        {
            // Inactive children are included and the first legacy or TextMeshPro field in
            // hierarchy order is written; false means none was found and the caller does not
            // submit.
            foreach (var input in root.GetComponentsInChildren<Component>(true))
            {
                if (input is InputField legacy) { legacy.text = text; return true; }
                if (TmpInputType != null && TmpInputType.IsInstanceOfType(input))
                {
                    var prop = input.GetType().GetProperty("text");
                    if (prop != null) { prop.SetValue(input, text, null); return true; }
                }
            }
            return false;
        }

        static IEnumerable<Component> AllInputs()
        {
            // Legacy fields are yielded before TextMeshPro ones, so Scan prefers them when both
            // match.
            foreach (var i in FindObjectsOfType<InputField>()) yield return i;
            if (TmpInputType != null)
                foreach (var i in FindObjectsOfType(TmpInputType).OfType<Component>()) yield return i;
        }

        static bool InsideNamed(Transform t, string name)
        {
            // The walk starts at t itself and stops at the first ancestor matching the name or any
            // SSP_ prefix.
            for (; t != null; t = t.parent)
                if (t.name == name || t.name.StartsWith("SSP_")) return true;
            return false;
        }

        static bool IsPasswordType(Component input)
        {
            var legacy = input as InputField;
            if (legacy != null) return legacy.contentType == InputField.ContentType.Password;
            var prop = input.GetType().GetProperty("contentType");
            // For TextMeshPro the contentType enum value is compared by its name.
            if (prop != null) return prop.GetValue(input, null)?.ToString() == "Password";
            return false;
        }

        internal static Transform FindDeep(Transform root, string name)
        {
            if (root == null) return null;
            // The search includes root itself and inactive descendants.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        // Borrow the font of a Text on the same canvas, or of any Text in the scene.
        internal static Font PickFont(Transform near)
        {
            // A Text on the same canvas is preferred so the label matches the dialog's look;
            // otherwise any Text in the scene is used.
            var src = near.GetComponentInParent<Canvas>()?.GetComponentInChildren<Text>(true)
                   ?? UnityEngine.Object.FindObjectOfType<Text>();
            if (src != null && src.font != null) return src.font;

            // Newer Unity versions ship "LegacyRuntime.ttf", older ones "Arial.ttf",
            // so the lookup is guarded.
            try { return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            catch (Exception) { return Resources.GetBuiltinResource<Font>("Arial.ttf"); }
        }

        /// <summary>
        /// Creates the toggle as a sibling of the field, sized 260 by 28, with a dark box, an amber
        /// check mark and a white label.
        /// </summary>
        static void Build(RectTransform inputRt)
        {
            var go = new GameObject(ObjectName, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(inputRt.parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-left pivot makes the position set below the toggle's top-left corner.
            rt.pivot = new Vector2(0, 1);
            rt.sizeDelta = new Vector2(260, 28);

            // Straight below the password field, using its own screen position so
            // it keeps working if the dialog length ever changes.
            var c = new Vector3[4];
            // c[0] is the field's bottom-left world corner.
            inputRt.GetWorldCorners(c);
            float scale = rt.lossyScale.y;
            // The 6-unit gap is multiplied by the toggle's world scale, so on a canvas scaled 0.5
            // it is 3 world units, still 6 in the dialog's own units.
            rt.position = c[0] + new Vector3(0, -6 * scale, 0);

            var box = NewChild(go, "Box", new Vector2(24, 24));
            box.anchorMin = box.anchorMax = new Vector2(0, 0.5f);
            box.pivot = new Vector2(0, 0.5f);
            box.anchoredPosition = new Vector2(2, 0);
            var boxImage = box.gameObject.AddComponent<Image>();
            boxImage.color = new Color(0, 0, 0, 0.7f);

            // Assigned as the Toggle's graphic below, so this 14 by 14 square shows only while the
            // toggle is on.
            var check = NewChild(box.gameObject, "Check", new Vector2(14, 14));
            check.anchorMin = check.anchorMax = new Vector2(0.5f, 0.5f);
            check.anchoredPosition = Vector2.zero;
            var checkImage = check.gameObject.AddComponent<Image>();
            checkImage.color = new Color(1f, 0.72f, 0.2f);

            var label = NewChild(go, "Label", Vector2.zero);
            label.anchorMin = Vector2.zero;
            label.anchorMax = Vector2.one;
            // 34 clears the box, which runs from 2 to 26, and leaves an 8-unit gap.
            label.offsetMin = new Vector2(34, 0);
            label.offsetMax = Vector2.zero;
            var text = label.gameObject.AddComponent<Text>();
            text.text = "Remember password";
            text.alignment = TextAnchor.MiddleLeft;
            text.color = Color.white;
            text.fontSize = 18;
            text.font = PickFont(inputRt);
            // The label catches no clicks, so only the box area flips the toggle.
            text.raycastTarget = false;

            var toggle = go.AddComponent<Toggle>();
            toggle.targetGraphic = boxImage;
            toggle.graphic = checkImage;
            // Starting from Plugin.Remember carries the last choice over to the next dialog.
            toggle.isOn = Plugin.Remember;
            toggle.onValueChanged.AddListener(v => Plugin.Remember = v);
        }

        internal static RectTransform NewChild(GameObject parent, string name, Vector2 size)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            // Passing false keeps the given local size and position relative to the new parent.
            rt.SetParent(parent.transform, false);
            rt.sizeDelta = size;
            return rt;
        }
    }
}
