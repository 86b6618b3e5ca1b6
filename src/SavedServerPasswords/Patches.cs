/*
 * Hooks three ZNet methods through Harmony so saved server passwords are sent, recorded and
 * dropped around the connection flow. When the server's handshake says a password is needed,
 * HandshakePostfix looks up the entry for the connection's key and submits it, either through a
 * password-entry method on ZNet or by calling SendPeerInfo directly. SendPeerInfoPrefix records
 * the password being sent under the same key, and ErrorPostfix removes that entry when the error
 * code is named ErrorPassword. Each hook reads its inputs from Harmony's __args array by type
 * rather than by position, and catches its own exceptions so the patched method still runs.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SavedServerPasswords
{
    internal static class Patches
    {
        /// <summary>
        /// Each target is patched on its own, so a missing method turns off only that one feature.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            Patch(harmony, "RPC_ClientHandshake", postfix: "HandshakePostfix");
            Patch(harmony, "SendPeerInfo", prefix: "SendPeerInfoPrefix");
            Patch(harmony, "RPC_Error", postfix: "ErrorPostfix");
        }

        /// <summary>
        /// The method is looked up on ZNet by name alone; a null prefix or postfix name leaves that
        /// side unpatched, and any exception is logged instead of stopping plugin load.
        /// </summary>
        static void Patch(Harmony harmony, string method, string prefix = null, string postfix = null)
        {
            try
            {
                var target = AccessTools.Method(typeof(ZNet), method);
                if (target == null) { Plugin.Log.LogWarning("ZNet." + method + " not found; feature disabled."); return; }
                harmony.Patch(target,
                    prefix == null ? null : new HarmonyMethod(typeof(Patches), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix));
                Plugin.Log.LogInfo("Patched ZNet." + method + " (" + target + ")");
            }
            catch (Exception e) { Plugin.Log.LogError("Failed to patch ZNet." + method + ": " + e); }
        }

        // ---- Auto-send --------------------------------------------------------
        // The server asks for a password in the client handshake. When it does and
        // a password is saved for this server, submit it the way the prompt would.

        static void HandshakePostfix(ZNet __instance, object[] __args)
        {
            try
            {
                // Both settings must be on; with AutoSend off the game's prompt stays, while
                // SendPeerInfoPrefix can still save what the player types.
                if (!Plugin.Enabled.Value || !Plugin.AutoSend.Value) return;
                // The first ZRpc is the connection and the first bool is taken as the
                // need-password flag, which defaults to false when no bool argument exists.
                var rpc = __args.OfType<ZRpc>().FirstOrDefault();
                bool hasPassword = __args.OfType<bool>().FirstOrDefault();
                if (rpc == null || !hasPassword) return;

                // A connection whose key cannot be read gives a null key, which finds nothing, so
                // the normal prompt appears.
                if (!Plugin.TryGet(Plugin.Key(rpc), out var saved)) return;

                const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                // A parameterless `OnPasswordEntered()` reads the text entered into
                // the dialog's input field. Feed that field via
                // RememberCheckbox.SetFirstInputText, which knows how to write into
                // both legacy UI.InputField and TMPro.
                var submit = typeof(ZNet).GetMethods(F).FirstOrDefault(m =>
                    (m.Name == "OnPasswordEntered" || m.Name == "OnPasswordEnter") &&
                    (m.GetParameters().Length == 0 || (m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string))));
                // A one-string overload receives the password directly; a parameterless one is fed
                // through the dialog's input field first.
                if (submit != null)
                {
                    if (submit.GetParameters().Length == 1)
                    {
                        submit.Invoke(__instance, new object[] { saved.Password });
                    }
                    else
                    {
                        var dialog = AccessTools.Field(typeof(ZNet), "m_passwordDialog")?.GetValue(__instance) as Transform;
                        // Without the dialog or an input field under it nothing is submitted and
                        // the prompt stays for the player.
                        if (dialog == null || !RememberCheckbox.SetFirstInputText(dialog, saved.Password)) return;
                        submit.Invoke(__instance, null);
                    }
                    Plugin.Log.LogInfo("Submitted saved password via ZNet." + submit.Name);
                    // Returning here keeps the SendPeerInfo fallback from sending a second time.
                    return;
                }

                // Fallback with no submit method: each SendPeerInfo parameter is filled by type,
                // so a (ZRpc, string) signature becomes (rpc, saved.Password); any other parameter
                // without a default aborts the send.
                var send = AccessTools.Method(typeof(ZNet), "SendPeerInfo");
                if (send == null) return;
                var pars = send.GetParameters();
                var args = new object[pars.Length];
                for (int i = 0; i < pars.Length; i++)
                {
                    if (pars[i].ParameterType == typeof(ZRpc)) args[i] = rpc;
                    else if (pars[i].ParameterType == typeof(string)) args[i] = saved.Password;
                    else if (pars[i].HasDefaultValue) args[i] = pars[i].DefaultValue;
                    else return;
                }
                // This call also passes through SendPeerInfoPrefix, which saves the same password
                // again.
                send.Invoke(__instance, args);
            }
            catch (Exception e) { Plugin.Log.LogError("Auto-send failed, the normal prompt stays: " + e); }
        }

        // ---- Saving -----------------------------------------------------------
        // SendPeerInfo is the moment the player commits to a password, so it is
        // saved here; a rejected password is forgotten again in ErrorPostfix.

        static void SendPeerInfoPrefix(object[] __args)
        {
            try
            {
                // Plugin.Remember follows the dialog checkbox, so unticking it skips the save.
                if (!Plugin.Enabled.Value || !Plugin.Remember) return;
                var rpc = __args.OfType<ZRpc>().FirstOrDefault();
                // The first string argument is taken as the password; Save ignores a null key or
                // empty password, so joining without one stores nothing.
                string password = __args.OfType<string>().FirstOrDefault();
                // The name captured from the "Joining server" log line wins; the reflection search
                // over the join screen is the fallback.
                Plugin.Save(Plugin.Key(rpc), Plugin.PendingName ?? Plugin.ServerName(), password);
            }
            catch (Exception e) { Plugin.Log.LogError("Saving password failed: " + e); }
        }

        // ---- Forgetting ---------------------------------------------------------

        static void ErrorPostfix(object[] __args)
        {
            try
            {
                // The int argument is matched by enum member name rather than a fixed number; if
                // the nested type is missing, nothing is ever forgotten.
                var codeType = typeof(ZNet).GetNestedType("ConnectionStatus");
                foreach (object a in __args)
                {
                    if (!(a is int code)) continue;
                    if (codeType == null || Enum.GetName(codeType, code) != "ErrorPassword") continue;
                    // Dropping the entry means the next join prompts again; Forget does nothing
                    // for a null or unknown key.
                    Plugin.Forget(Plugin.Key(__args.OfType<ZRpc>().FirstOrDefault()));
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Forgetting password failed: " + e); }
        }
    }
}
