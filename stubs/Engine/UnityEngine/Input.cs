// Stand-in for UnityEngine.Input: keys are held by the test-facing Input.Hold for the next played frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> HeldLastFrame = new HashSet<KeyCode>();

        // Test-facing: the key counts as down from now until the end of the next played frame.
        public static void Hold(KeyCode key) => Held.Add(key);

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        // True only in the first frame the key is held.
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !HeldLastFrame.Contains(key);

        public static bool GetKeyUp(KeyCode key) => !Held.Contains(key) && HeldLastFrame.Contains(key);

        // The wheel's movement this frame (y up); a test may set it, and it goes back to zero after the next frame.
        public static Vector2 mouseScrollDelta { get; set; }

        internal static void EndFrame()
        {
            HeldLastFrame.Clear();
            HeldLastFrame.UnionWith(Held);
            Held.Clear();
            mouseScrollDelta = Vector2.zero;
        }

        internal static void Reset()
        {
            Held.Clear();
            HeldLastFrame.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }
}
