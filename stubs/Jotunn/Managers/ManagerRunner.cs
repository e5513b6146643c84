// Stand-in only: a hidden object whose Update runs the managers' per-frame work (package delivery).
// It is created again on demand after the host's frame loop has been reset; Ensure says when it was.
using System;
using UnityEngine;

namespace Jotunn.Managers
{
    internal sealed class ManagerRunner : MonoBehaviour
    {
        private static ManagerRunner _instance;

        internal static event Action Frame;

        internal static bool Ensure()
        {
            if (_instance != null) return false;
            var host = new GameObject("_JotunnManagers") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<ManagerRunner>();
            return true;
        }

        private void Update() => Frame?.Invoke();
    }
}
