using UnityEngine;
using UnityEngine.UI;

namespace CharacterProgressionMod.UI
{
    /// <summary>
    /// The Patcher adds this to the local player at Start. It waits for the game's HUD, creates
    /// the progression UI for that player once, and then removes itself.
    /// </summary>
    internal sealed class LocalPlayerUiSpawner : MonoBehaviour
    {
        private void Update()
        {
            // The HUD can appear a few frames after the player, so the UI is not built before it.
            if (Hud.instance == null) return;
            // Another spawner may have created the controller in the meantime; only one is kept.
            if (ProgressionUiController.Instance == null)
            {
                GameObject root = new GameObject("Character Progression UI", typeof(RectTransform),
                    typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                root.AddComponent<ProgressionUiController>().Initialize(GetComponent<Player>());
            }
            Destroy(this);
        }
    }
}
