// Stand-in for UnityEngine's Canvas and CanvasGroup: plain settings, nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        // The outermost canvas among this one and its parents.
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var parent = transform.parent; parent != null; parent = parent.parent)
                {
                    var canvas = parent.GetComponent<Canvas>();
                    if (canvas != null) root = canvas;
                }

                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
