using System.Collections;
using UnityEngine;

namespace OBTAVEL
{
    /// <summary>
    /// Calls that are put off to the next frame, once however often they are asked in this one.
    /// </summary>
    public static class NextFrameCall
    {
        private static bool save_prefs_pending = false;

        public static void SavePrefs()
        {
            if (save_prefs_pending)
                return;
            save_prefs_pending = true;
            CoroutineHandler.Start(SavePrefsNextFrame());
        }

        private static IEnumerator SavePrefsNextFrame()
        {
            yield return null;
            save_prefs_pending = false;
            PlayerPrefs.Save();
        }
    }
}
