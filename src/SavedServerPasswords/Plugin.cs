/*
 * BepInEx plugin that owns the saved-password store and the helpers called by the Harmony patches
 * and the UI components. Awake binds the settings, starts watching Unity's log for the joined
 * server's name, loads the store from a tab-separated file in the BepInEx config folder, adds the
 * two UI components and applies the patches. Entries are keyed by Key(), built from a connection's
 * socket type and endpoint. Every change through Save, Forget or Edit rewrites the whole file from
 * one static list and then raises Changed for listeners such as the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SavedServerPasswords
{
    [BepInPlugin(Guid, "Saved Server Passwords", "1.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.alronix.savedserverpasswords";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AutoSend;
        internal static ConfigEntry<bool> RememberDefault;
        internal static ConfigEntry<float> ButtonOffsetX;
        internal static ConfigEntry<float> ButtonOffsetY;
        /// <summary>
        /// Live state of the Remember checkbox; set once from RememberDefault in Awake and
        /// afterwards only by the toggle, so an unticked box stays unticked for later dialogs in
        /// the same session.
        /// </summary>
        internal static bool Remember;

        /// <summary>
        /// The lazy group stops at the first "' at ", so "Joining server 'My World' at X" captures
        /// My World.
        /// </summary>
        static readonly Regex JoiningRx = new Regex("Joining server '(.+?)' at ", RegexOptions.Compiled);
        /// <summary>
        /// Only overwritten by a new match and never cleared, so a later join without that log line
        /// reuses the previous name.
        /// </summary>
        internal static string PendingName;
        static string _storePath;

        static readonly List<Entry> Store = new List<Entry>();

        /// <summary>
        /// Runs for every Unity log message; non-matching lines leave PendingName unchanged.
        /// </summary>
        static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            var m = condition == null ? null : JoiningRx.Match(condition);
            if (m != null && m.Success) PendingName = m.Groups[1].Value;
        }
        /// <summary>
        /// Returns the live list, so callers see and change the store itself.
        /// </summary>
        internal static IList<Entry> Entries { get { return Store; } }
        /// <summary>
        /// Raised at the end of every Write, including one whose file write failed.
        /// </summary>
        internal static event System.Action Changed;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true, "Remember the password you type for a server and reuse it next time.");
            AutoSend = Config.Bind("General", "AutoSend", true, "Send the saved password automatically instead of showing the password prompt. If the server rejects it, the saved entry is deleted and you are prompted again.");
            RememberDefault = Config.Bind("General", "RememberCheckedByDefault", true, "Whether the 'Remember password' checkbox starts ticked.");
            Remember = RememberDefault.Value;
            ButtonOffsetX = Config.Bind("UI", "ButtonOffsetX", 0f, "Nudge the 'Saved passwords' button on the join screen (pixels, right is positive).");
            ButtonOffsetY = Config.Bind("UI", "ButtonOffsetY", 0f, "Nudge the 'Saved passwords' button on the join screen (pixels, up is positive).");

            // Observe the log message printed when joining a server to learn its name.
            Application.logMessageReceived += OnUnityLog;

            // Paths.ConfigPath is BepInEx's config folder, so the store sits next to the plugin's
            // settings file.
            _storePath = Path.Combine(Paths.ConfigPath, "SavedServerPasswords.txt");
            Load();

            gameObject.AddComponent<RememberCheckbox>();
            gameObject.AddComponent<SavedPasswordsUI>();

            // Patches come after Load, so the hooks find the stored entries from the first
            // connection on.
            Patches.Apply(new Harmony(Guid));
            DumpZNetMembers();
            Logger.LogInfo("Loaded. Saved servers: " + Store.Count);
        }

        // Diagnostic only; runs on every load.
        static void DumpZNetMembers()
        {
            try
            {
                // Collects ZNet's own member names containing "assword", "dialog" or "connecting",
                // compared case-insensitively, and logs them once per load.
                var names = typeof(ZNet).GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .Select(m => m.Name)
                    .Where(n => n.IndexOf("assword", StringComparison.OrdinalIgnoreCase) >= 0
                             || n.IndexOf("dialog", StringComparison.OrdinalIgnoreCase) >= 0
                             || n.IndexOf("connecting", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Distinct().ToArray();
                Log.LogInfo("ZNet password/dialog members: " + string.Join(", ", names));
            }
            catch (Exception e) { Log.LogError("DumpZNetMembers failed: " + e); }
        }

        // ---- Server identity --------------------------------------------------

        static bool _keyDiagLogged;

        // Socket type plus its endpoint string or host name.
        internal static string Key(ZRpc rpc)
        {
            // Tries GetEndPointString, then GetHostName, and returns the first non-empty result
            // prefixed by the socket's type name: socket class S with endpoint E gives "S|E". A
            // null result means no usable key, which Find, Save and Forget all treat as nothing to
            // do.
            try
            {
                if (rpc == null) return null;
                object socket = AccessTools.Method(rpc.GetType(), "GetSocket")?.Invoke(rpc, null);
                if (socket == null) return null;

                foreach (string m in new[] { "GetEndPointString", "GetHostName" })
                {
                    string s = AccessTools.Method(socket.GetType(), m)?.Invoke(socket, null) as string;
                    if (!string.IsNullOrEmpty(s)) return socket.GetType().Name + "|" + s;
                }

                // The warning listing the socket's methods is written at most once per session.
                if (!_keyDiagLogged)
                {
                    _keyDiagLogged = true;
                    Log.LogWarning("No usable server id on " + socket.GetType().FullName + "; methods: " +
                        string.Join(", ", socket.GetType().GetMethods().Select(m => m.Name).Distinct().ToArray()));
                }
            }
            catch (Exception e) { Log.LogError("Key() failed: " + e); }
            return null;
        }

        /// <summary>
        /// Searches FejdStartup's fields whose names contain "join" or "server" and returns the
        /// first non-empty string held in a name-like field or property of their value; the order
        /// GetFields returns decides which field wins.
        /// </summary>
        internal static string ServerName()
        {
            // Name of the server selected on the join screen, if one can be found.
            try
            {
                var fejd = FejdStartup.instance;
                if (fejd == null) return null;
                var type = fejd.GetType();
                const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (var f in type.GetFields(F))
                {
                    if (f.Name.IndexOf("join", StringComparison.OrdinalIgnoreCase) < 0 &&
                        f.Name.IndexOf("server", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Unity objects are skipped because their own name property would return an
                    // object name, not a server name; primitives and strings hold no nested name.
                    if (typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType) || f.FieldType.IsPrimitive || f.FieldType == typeof(string)) continue;
                    object v = f.GetValue(fejd);
                    if (v == null) continue;
                    foreach (string n in new[] { "m_name", "m_serverName", "serverName", "name", "Name" })
                    {
                        // A field is checked before a property of the same name.
                        object o = AccessTools.Field(v.GetType(), n)?.GetValue(v) ?? AccessTools.Property(v.GetType(), n)?.GetValue(v, null);
                        if (o is string s && s.Length > 0) return s;
                    }
                }
            }
            catch (Exception e) { Log.LogError("ServerName() failed: " + e); }
            return null;
        }

        // ---- Store ------------------------------------------------------------

        internal static Entry Find(string key) { return key == null ? null : Store.FirstOrDefault(e => e.Key == key); }
        /// <summary>
        /// With duplicate keys the first matching entry is returned; a null key gives false.
        /// </summary>
        internal static bool TryGet(string key, out Entry entry) { entry = Find(key); return entry != null; }

        /// <summary>
        /// Adds an entry for a new key or updates an existing one, writing only when something
        /// changes. For an entry holding name A and password p, Save(k, null, p) returns early,
        /// while Save(k, "B", p) writes and renames it to B; an empty name keeps the stored one.
        /// </summary>
        internal static void Save(string key, string name, string password)
        {
            if (key == null || string.IsNullOrEmpty(password)) return;
            var e = Find(key);
            if (e == null) Store.Add(e = new Entry { Key = key });
            else if (e.Password == password && (name == null || e.Name == name)) return;
            e.Password = password;
            if (!string.IsNullOrEmpty(name)) e.Name = name;
            Write();
            Log.LogInfo("Saved password for " + e.Label + " (" + key + ")");
        }

        internal static void Forget(string key)
        {
            var e = Find(key);
            if (e == null) return;
            Store.Remove(e);
            Write();
            Log.LogInfo("Forgot password for " + e.Label);
        }

        /// <summary>
        /// A blank or whitespace name clears it so Label falls back to the key; an empty password
        /// keeps the current one. The file is written even if nothing changed.
        /// </summary>
        internal static void Edit(Entry e, string name, string password)
        {
            e.Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            if (!string.IsNullOrEmpty(password)) e.Password = password;
            Write();
        }

        // ---- File I/O ----------------------------------------------------------

        static void Load()
        {
            // Each line is key, Base64 password and an optional Base64 name, separated by tabs;
            // lines with fewer than two fields or an empty key are skipped, and a line whose
            // Base64 fails to decode is dropped without a log.
            try
            {
                if (!File.Exists(_storePath)) return;
                foreach (var line in File.ReadAllLines(_storePath))
                {
                    var p = line.Split('\t');
                    if (p.Length < 2 || p[0].Length == 0) continue;
                    try
                    {
                        // Entries are appended without clearing the list or merging duplicate
                        // keys.
                        Store.Add(new Entry
                        {
                            Key = p[0],
                            Password = Encoding.UTF8.GetString(Convert.FromBase64String(p[1])),
                            Name = p.Length > 2 && p[2].Length > 0 ? Encoding.UTF8.GetString(Convert.FromBase64String(p[2])) : null,
                        });
                    }
                    catch (FormatException) { }
                }
            }
            catch (Exception e) { Log.LogError("Loading saved passwords failed: " + e); }
        }

        static void Write()
        {
            try
            {
                // Writes the same layout Load reads; Base64 keeps tabs or line breaks in a
                // password or name from splitting a record, and a null name becomes an empty third
                // field.
                var sb = new StringBuilder();
                foreach (var e in Store)
                    sb.Append(e.Key).Append('\t').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(e.Password))).Append('\t')
                      .AppendLine(e.Name == null ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(e.Name)));
                File.WriteAllText(_storePath, sb.ToString());
            }
            catch (Exception e) { Log.LogError("Writing saved passwords failed: " + e); }
            // Listeners are told even when the file write failed, so the list in memory and on
            // disk can differ.
            if (Changed != null) Changed();
        }
    }
}
