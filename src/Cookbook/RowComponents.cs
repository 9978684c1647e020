using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Cookbook
{
    /// <summary>Lets a drag across its area move a horizontal scrollbar.</summary>
    internal sealed class DragSlider : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        public Scrollbar Bar;
        public float Hidden;

        public void OnBeginDrag(PointerEventData eventData)
        {
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Only a left-button drag moves the bar. Hidden is the width that does not fit; at
            // zero or below there is nothing to scroll, and dividing by it would fail.
            if (eventData.button != PointerEventData.InputButton.Left || Bar == null || Hidden <= 0f) return;

            // eventData.delta is in screen pixels; dividing by the parents' lossy scale
            // turns it back into this canvas' UI units, whatever the zoom.
            Bar.value = Mathf.Clamp01(Bar.value - eventData.delta.x / transform.lossyScale.x / Hidden);
        }
    }

    /// <summary>Fills its tooltip only when the pointer first reaches it, not for every row up front.</summary>
    internal sealed class LazyTooltip : MonoBehaviour, IPointerEnterHandler
    {
        public Food Food;
        public UITooltip Tooltip;

        /// <summary>
        /// Stays true after the first hover, so the tooltip text is built once until Reset clears
        /// it.
        /// </summary>
        private bool _filled;

        public void Reset()
        {
            _filled = false;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_filled || Food?.Item == null || Tooltip == null) return;

            _filled = true;
            // The quality of 1 and the current world level are passed so the tooltip shows the
            // same numbers the game would show for a fresh item.
            Tooltip.Set(Food.Name, ItemDrop.ItemData.GetTooltip(Food.Item.m_itemData, 1, false, Game.m_worldLevel), null, Vector2.zero);
        }
    }
}
