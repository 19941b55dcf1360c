/*
 * Runs before each call to ZNetScene.RemoveObjects and cleans up what that method is about to work
 * through. It first drops null entries from the near and distant ZDO lists. It then reads the
 * scene's private m_instances collection through reflection and removes every entry whose value is
 * no longer a live Unity object. It logs a warning whenever it removes any entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Calvario.ZNetSceneNullGuard
{
    [BepInPlugin("calvario.znetscenenullguard", "ZNetScene Null Guard", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake. The purge checks it for null before logging.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            // PatchAll scans this assembly for HarmonyPatch classes, so the nested
            // RemoveObjectsPatch is applied here.
            new Harmony("calvario.znetscenenullguard").PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("ZNetScene Null Guard enabled.");
        }

        /// <summary>
        /// Resolved once. If the field is not found this is null, and the purge then does nothing.
        /// </summary>
        private static readonly FieldInfo InstancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");

        [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        private static class RemoveObjectsPatch
        {
            /// <summary>
            /// A void prefix cannot skip the original, so RemoveObjects always runs afterwards,
            /// with the cleaned lists.
            /// </summary>
            [HarmonyPrefix]
            private static void ClearDestroyedReferences(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
            {
                if (currentNearObjects != null)
                {
                    currentNearObjects.RemoveAll(IsNullZdo);
                }

                if (currentDistantObjects != null)
                {
                    currentDistantObjects.RemoveAll(IsNullZdo);
                }

                PurgeDestroyedInstanceMappings(__instance);
            }

            private static bool IsNullZdo(ZDO zdo)
            {
                // ReferenceEquals tests the reference itself and ignores any overloaded equality.
                return ReferenceEquals(zdo, null);
            }

            private static void PurgeDestroyedInstanceMappings(ZNetScene scene)
            {
                if (scene == null || InstancesField == null)
                {
                    return;
                }

                var instances = InstancesField.GetValue(scene);
                var enumerable = instances as IEnumerable;
                if (enumerable == null)
                {
                    return;
                }

                var staleKeys = new List<object>();
                foreach (var entry in enumerable)
                {
                    if (entry == null)
                    {
                        continue;
                    }

                    var type = entry.GetType();
                    var key = type.GetProperty("Key");
                    var value = type.GetProperty("Value");
                    if (key == null || value == null)
                    {
                        continue;
                    }

                    // Unity's overloaded == makes destroyed objects compare equal to null. A value
                    // that is not a UnityEngine.Object also becomes null through the cast, so it
                    // is treated as stale too.
                    var unityObject = value.GetValue(entry, null) as UnityEngine.Object;
                    if (unityObject == null)
                    {
                        staleKeys.Add(key.GetValue(entry, null));
                    }
                }

                if (staleKeys.Count == 0)
                {
                    return;
                }

                // The Remove overload is chosen by the type of the first stale key.
                var remove = instances.GetType().GetMethod("Remove", new[] { staleKeys[0].GetType() });
                if (remove == null)
                {
                    return;
                }

                // Keys are removed only after enumeration has finished, because changing the
                // collection during the foreach would throw.
                foreach (var key in staleKeys)
                {
                    remove.Invoke(instances, new object[] { key });
                }

                if (Log != null)
                {
                    Log.LogWarning("Removed " + staleKeys.Count + " stale ZNetScene instance reference(s) to prevent RemoveObjects lag.");
                }
            }
        }
    }
}
