// Stand-in for Jotunn's GUIManager: only what the plugin calls, written from its use. Of blocking the game's input
// for a mod's window, what can be seen here is the cursor: free while input is blocked, captured again when released.
using UnityEngine;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static void BlockInput(bool state)
        {
            Cursor.lockState = state ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = state;
        }
    }
}
