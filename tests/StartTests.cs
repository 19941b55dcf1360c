/*
 * Checks that each plug-in has been loaded and has installed its Harmony patches. For each target
 * method, the test looks up the patch info and requires that the plug-in's Harmony id is among the
 * owners. The list is written out by hand, so a patch that is added or removed needs a matching
 * entry here.
 */
using System.Reflection;
using CreatureManager;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.MagicItemEffects;
using EpicLoot_UnityLib;
using HarmonyLib;
using Xunit;

namespace Tests
{
    public class StartTests : World
    {
        [Fact]
        public void EveryPluginHasStartedAndPatchedItsTargets()
        {
            // Each entry pairs a patched method with the Harmony id expected to own a patch on it.
            // IssueItemRecall is listed once for each of two plug-ins, and the boss-loot plug-in
            // also patches Epic Loot's own Ragdoll_SpawnLoot_Patch.Postfix.
            var expected = new (MethodBase target, string owner)[]
            {
                (AccessTools.Method(typeof(SpawnSystem), "IsSpawnPointGood"), "calvario.shieldgeneratornospawn"),
                (AccessTools.Method(typeof(SpawnArea), "FindSpawnPoint"), "calvario.shieldgeneratornospawn"),
                (AccessTools.Method(typeof(CreatureSpawner), "Spawn"), "calvario.shieldgeneratornospawn"),
                (AccessTools.Method(typeof(CreatureKarmaManager), "TrySpawnCreature"), "calvario.shieldgeneratornospawn"),
                (AccessTools.Method(typeof(Player), "GetEquipmentRunStaminaModifier"), "calvario.epiclootstaminareductioncap"),
                (AccessTools.Method(typeof(Player), "GetEquipmentJumpStaminaModifier"), "calvario.epiclootstaminareductioncap"),
                (AccessTools.Method(typeof(Player), "GetEquipmentDodgeStaminaModifier"), "calvario.epiclootstaminareductioncap"),
                (AccessTools.Method(typeof(Player), "GetEquipmentBlockStaminaModifier"), "calvario.epiclootstaminareductioncap"),
                (AccessTools.Method(typeof(ModifyAttackCosts), "GetModifyAttackValue"), "calvario.epiclootstaminareductioncap"),
                (AccessTools.Method(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain"), "calvario.epiclootstaminareductioncap"),
                (AccessTools.Method(typeof(Ragdoll), "SpawnLoot"), "calvario.bosslootoneshot"),
                (AccessTools.Method(typeof(Ragdoll_SpawnLoot_Patch), "Postfix"), "calvario.bosslootoneshot"),
                (AccessTools.Method(typeof(RuneUI), "OnEnable"), "calvario.epiclootruneuifix"),
                (AccessTools.Method(typeof(RuneUI), "UpdateDisplayAvailableOverwriteEnchantments"), "calvario.epiclootruneuifix"),
                (AccessTools.Method(typeof(Plant), "UpdateHealth"), "calvario.universalfarming"),
                (AccessTools.Method(typeof(ZNetScene), "RemoveObjects"), "calvario.znetscenenullguard"),
                (AccessTools.Method(typeof(RecallWeapon_Projectile_SpawnOnHit_Patch), "IssueItemRecall"), "calvario.epiclootrecallownerlock"),
                (AccessTools.Method(typeof(ItemDrop), "Interact"), "calvario.epiclootrecallownerlock"),
                (AccessTools.Method(typeof(ItemDrop), "Pickup"), "calvario.epiclootrecallownerlock"),
                (AccessTools.Method(typeof(RecallWeapon_Projectile_SpawnOnHit_Patch), "IssueItemRecall"), "calvario.epiclootrecalltracker"),
                (AccessTools.Method(typeof(ModifyResistance), "GetCappedResistanceValue"), "calvario.epiclootresistancecap"),
                (AccessTools.Method(typeof(Character), "RPC_Damage"), "calvario.epiclootresistancecap"),
                (AccessTools.Method(typeof(Character), "ApplyDamage"), "calvario.epiclootresistancecap"),
                (AccessTools.Method(typeof(CreatureLevelManager), "TrySelectDamageMultiplier"), "calvario.creaturestardamagecurve"),
                (AccessTools.Method(typeof(EnchantingUIController), "DisenchantItem"), "calvario.epiclootdisenchantkeepitem"),
                (AccessTools.Method(typeof(ModifyMovementSpeed), "GetModifyMovementSpeedAmount"), "calvario.epiclootmovementspeedcap"),
                (AccessTools.Method(typeof(ItemDrop), "Awake"), "calvario.grounditemcleanup"),
            };
            foreach ((MethodBase target, string owner) in expected)
            {
                // GetPatchInfo gives null for a method with no patches at all, so the null check
                // comes before the owner lookup.
                Patches patches = Harmony.GetPatchInfo(target);
                Assert.True(patches != null && patches.Owners.Contains(owner), $"{target.DeclaringType}.{target.Name} lacks the patch of {owner}");
            }
            // The HUD patches nothing: it draws from its own OnGUI once started.
            Assert.NotNull(Plugin<Calvario.SecondLifeCooldownHUD.SecondLifeCooldownHudPlugin>());
        }
    }
}
