using HarmonyLib;

namespace Ziplines
{
    // After the logout point is written, let the rider replace it with a safe one.
    [HarmonyPatch]
    internal static class SafeLogout
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerProfile), "SaveLogoutPoint")]
        private static void AfterSaveLogoutPoint(PlayerProfile __instance)
        {
            // Runs after the game has written its logout point, so the rider's safe point replaces
            // it.
            ZiplineRider.SaveSafeLogoutPoint(__instance);
        }
    }
}
