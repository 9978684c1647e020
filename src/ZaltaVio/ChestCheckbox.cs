/*
 * Adds one labelled toggle to the footer row of the inventory screen and mirrors it to a boolean
 * on the open container's zdo. Refresh builds the UI on first need through Create, shows or hides
 * it, lays it out and loads the toggle from Blocked with _updating raised so the load is not
 * written back. Update can be called repeatedly: it reruns Refresh when the open container changes
 * and otherwise only re-lays out. Clicks reach Changed, which stores the negated value on the zdo.
 * Two instances share the row, and Layout and SyncTitle find both by name through Order, so row
 * placement and title hiding depend on both; the tick sprite is static and shared by all
 * instances.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZaltaVio
{
    // One compact toggle in the container footer, between Store all and Take all.
    //
    // Its state is kept on the open chest's zdo under its own flag, stored reversed: the flag means
    // "blocked" and the toggle shows its negation, so a chest whose flag was never set reads as allowed.
    //
    // Built from plain objects: a transparent box, a "Background" child using the item slot sprite,
    // a "Checkmark" child drawn in code, and a "Label" to the right. The whole row is scaled down when
    // it does not fit between the two footer buttons.
    public sealed class ChestCheckbox
    {
        /// <summary>
        /// These double as the GameObject names that Layout and SyncTitle look up among the
        /// footer's children, so each must be unique in that row.
        /// </summary>
        public const string StoreName = "FentetorStoreNearbyCheckbox";
        public const string TakeName = "FentetorTakeFromCheckbox";

        // Name of the marker child left on the title while this class keeps it disabled.
        private const string TitleHidden = "FentetorChestTitleHidden";

        /// <summary>
        /// Layout constants in UI units: LabelGap separates mark and label, Between separates the
        /// two checkboxes, Margin is kept clear of each footer button, and LabelSize is the font
        /// size and the base of the first width estimate.
        /// </summary>
        private const float LabelGap = 7f;
        private const float Between = 26f;
        private const float Margin = 12f;
        private const float LabelSize = 18f;

        // Label color while on; replaced by Store all's label color when that can be found.
        private Color _on = new Color(1f, 0.63f, 0.24f, 1f);

        private readonly string _name;
        private readonly string _flag;
        private readonly string _label;
        private readonly string _title;
        private readonly string _tooltip;
        /// <summary>
        /// Read by Create and by FitLabel, so set it before the first Refresh; a later change only
        /// reaches the box and label heights.
        /// </summary>
        public float Size = 26f;

        // Shared checkmark sprite, built once.
        private static Sprite _tick;

        private RectTransform _box;
        private Toggle _toggle;
        private TMP_Text _text;
        private RectTransform _labelRect;
        /// <summary>
        /// Raised while Refresh sets isOn, because setting isOn fires onValueChanged and Changed
        /// would otherwise write the value it just read back onto the chest.
        /// </summary>
        private bool _updating;

        // The container the checkbox was last refreshed for.
        private Container _shownFor;

        public ChestCheckbox(string name, string flag, string label, string title, string tooltip)
        {
            _name = name;
            _flag = flag;
            _label = label;
            _title = title;
            _tooltip = tooltip;
        }

        /// <summary>
        /// Checks activeSelf, so it stays true while the footer's parent is hidden.
        /// </summary>
        public bool Visible => _box != null
            && _box.gameObject.activeSelf;

        public void Destroy()
        {
            if (_box != null)
            {
                // Destroy only takes effect at the end of the frame; deactivating first lets
                // SyncTitle below, which checks activeSelf of row children, already see this
                // checkbox as gone.
                _box.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_box.gameObject);
            }
            // Clearing the references makes the next Refresh build a new box through Create.
            _box = null;
            _toggle = null;
            _text = null;
            _labelRect = null;
            _shownFor = null;
            // The other checkbox may still be up, in which case the title stays hidden.
            if (InventoryGui.instance != null)
                SyncTitle(InventoryGui.instance);
        }

        public void Refresh(InventoryGui gui, bool show)
        {
            var chest = gui.m_currentContainer;
            // Recorded even when nothing is shown, so Update does not call Refresh again for the
            // same container.
            _shownFor = chest;
            if (!show || chest == null || !IsBuiltChest(chest))
            {
                if (_box != null)
                    _box.gameObject.SetActive(false);
                // With show true and no container open, the title is left as it is; in every other
                // hidden case it is brought in line.
                if (chest != null || !show)
                    SyncTitle(gui);
                return;
            }
            if (_box == null)
                Create(gui);
            // Create returns without a box when there is no Store all button, and then nothing is
            // shown.
            if (_box == null)
                return;
            _box.gameObject.SetActive(true);
            Layout(gui);
            _updating = true;
            _toggle.isOn = !Blocked(chest);
            _updating = false;
            // Tint also runs inside Changed during the assignment above; this call covers an
            // assignment that leaves isOn unchanged.
            Tint();
            SyncTitle(gui);
        }

        // True while the inventory is hiding or has not been shown yet.
        public static bool Closing(InventoryGui gui) => gui.m_hiddenFrames > 0 || gui.m_shownFrames == 0;

        public void Update(InventoryGui gui, bool show)
        {
            // No rebuilding or layout happens while the screen is hiding or before it has
            // appeared.
            if (Closing(gui))
                return;
            // A different container was opened while the inventory stayed up.
            if (gui.m_currentContainer != _shownFor)
            {
                Refresh(gui, show);
                return;
            }
            if (Visible)
                Layout(gui);
            // Catches the other checkbox appearing or disappearing after this one last refreshed.
            if (gui.m_currentContainer != null)
                SyncTitle(gui);
        }


        // A placed chest: a piece that is not a wagon, not part of a ship and not a tombstone.
        public static bool IsBuiltChest(Container chest) =>
            chest.GetComponent<Piece>() != null
            && chest.m_wagon == null
            && chest.GetComponentInParent<Ship>() == null
            && chest.GetComponent<TombStone>() == null;

        // An absent flag means not blocked.
        private bool Blocked(Container chest)
        {
            var nview = chest.m_nview;
            // A missing or invalid view reads as not blocked, so the toggle shows on.
            return nview != null && nview.IsValid() && nview.GetZDO().GetBool(_flag, false);
        }

        // Writes the reversed flag on the open chest, claiming ownership first when needed.
        private void Changed(bool allowed)
        {
            // Runs before the guard so the label color follows every change, including the
            // programmatic ones made by Refresh.
            Tint();
            if (_updating || InventoryGui.instance == null)
                return;
            var chest = InventoryGui.instance.m_currentContainer;
            var nview = chest != null ? chest.m_nview : null;
            if (nview == null || !nview.IsValid())
                return;
            if (!nview.IsOwner())
                nview.ClaimOwnership();
            // Unchecking gives allowed false, so the flag stored is true, which Blocked later
            // reads as blocked.
            nview.GetZDO().Set(_flag, !allowed);
        }

        // Colors the label by the toggle's state.
        private void Tint()
        {
            if (_text != null && _toggle != null)
                _text.color = _toggle.isOn ? _on : Off;
        }

        private void Create(InventoryGui gui)
        {
            var button = gui.m_stackAllButton;
            if (button == null)
                return;
            var parent = button.transform.parent;
            // A leftover object with this name is removed so lookups by name only find the new
            // box.
            var old = parent.Find(_name);
            if (old != null)
                UnityEngine.Object.Destroy(old.gameObject);

            var boxGo = new GameObject(_name, new[] { typeof(RectTransform) });
            boxGo.transform.SetParent(parent, false);
            _box = boxGo.transform as RectTransform;
            // The transparent image makes the whole row, label included, a click target for the
            // Toggle added below.
            boxGo.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            var bgGo = new GameObject("Background", new[] { typeof(RectTransform) });
            bgGo.transform.SetParent(_box, false);
            var bgRect = bgGo.transform as RectTransform;
            // Anchored and pivoted at the left middle, so the mark's background sits on the box's
            // left edge.
            bgRect.anchorMin = bgRect.anchorMax = new Vector2(0f, 0.5f);
            bgRect.pivot = new Vector2(0f, 0.5f);
            bgRect.anchoredPosition = Vector2.zero;
            bgRect.sizeDelta = new Vector2(Size, Size);
            var bg = bgGo.AddComponent<Image>();
            // The inventory-slot background the item grid uses.
            var slot = SlotSprite(gui);
            if (slot != null)
            {
                bg.sprite = slot;
                bg.type = Image.Type.Sliced;
            }
            bg.color = new Color(0f, 0f, 0f, 0.5f);

            var markGo = new GameObject("Checkmark", new[] { typeof(RectTransform) });
            markGo.transform.SetParent(bgRect, false);
            var markRect = markGo.transform as RectTransform;
            markRect.anchorMin = Vector2.zero;
            markRect.anchorMax = Vector2.one;
            // The mark extends 4 units past the background on every side: a background of Size 26
            // gets a 34-unit checkmark.
            markRect.offsetMin = new Vector2(-4f, -4f);
            markRect.offsetMax = new Vector2(4f, 4f);
            var mark = markGo.AddComponent<Image>();
            mark.sprite = TickSprite();
            // The mark and label take Store all's label color.
            var storeAllLabel = button.GetComponentInChildren<TMP_Text>(true);
            if (storeAllLabel != null)
                _on = storeAllLabel.color;
            mark.color = _on;
            mark.raycastTarget = false;

            // The label to the mark's right, in Store all's font.
            var labelGo = new GameObject("Label", new[] { typeof(RectTransform) });
            labelGo.transform.SetParent(_box, false);
            _labelRect = labelGo.transform as RectTransform;
            _text = labelGo.AddComponent<TextMeshProUGUI>();
            if (storeAllLabel != null)
            {
                _text.font = storeAllLabel.font;
                _text.fontSharedMaterial = storeAllLabel.fontSharedMaterial;
            }
            _text.fontSize = LabelSize;
            _text.enableAutoSizing = false;
            _text.enableWordWrapping = false;
            _text.alignment = TextAlignmentOptions.MidlineLeft;
            _text.raycastTarget = false;
            _text.text = _label;
            _labelRect.anchorMin = _labelRect.anchorMax = new Vector2(0f, 0.5f);
            _labelRect.pivot = new Vector2(0f, 0.5f);
            _labelRect.anchoredPosition = new Vector2(Size + LabelGap, 0f);
            // First estimate of 0.55 font size per character: a 10-character label gives 99,
            // FitLabel makes it 101, and the box becomes 26 + 7 + 101 = 134; Layout later replaces
            // this with the measured width.
            FitLabel(_label.Length * LabelSize * 0.55f);

            _toggle = boxGo.AddComponent<Toggle>();
            _toggle.targetGraphic = bg;
            _toggle.graphic = mark;
            // Set before the listener is attached, so this does not call Changed; Refresh
            // overwrites it with the chest's value.
            _toggle.isOn = true;
            _toggle.onValueChanged.AddListener(Changed);
            // The hover box uses the tooltip prefab of the inventory's item slots.
            var tooltip = boxGo.AddComponent<UITooltip>();
            var source = gui.m_playerGrid?.m_elementPrefab?.GetComponent<UITooltip>();
            tooltip.m_tooltipPrefab = source?.m_tooltipPrefab;
            tooltip.Set(_title, _tooltip, null, default(Vector2));
        }

        public void Layout(InventoryGui gui)
        {
            if (_box == null || gui.m_stackAllButton == null)
                return;
            // The label's rect follows the text's measured width.
            if (_text != null)
            {
                var width = _text.preferredWidth;
                // A width no larger than LabelSize is taken as not yet measured, and the estimate
                // is kept.
                if (width > LabelSize)
                    FitLabel(width);
            }

            // The visible checkboxes form one row, centered in the space between Take all and Store all
            // and scaled down when that space is too small.
            var parent = _box.parent as RectTransform;
            float rowWidth = 0f;
            float here = 0f;
            int shown = 0;
            // rowWidth sums the visible widths plus a Between gap before each one after the first;
            // here is this box's left offset in the row. Take at 120 wide and Store at 140 give
            // rowWidth = 120 + 26 + 140 = 286, with here = 146 for Store.
            foreach (var name in Order)
            {
                var rect = parent.Find(name) as RectTransform;
                if (rect == null || !rect.gameObject.activeSelf)
                    continue;
                if (shown++ > 0)
                    rowWidth += Between;
                if (rect == _box)
                    here = rowWidth;
                rowWidth += rect.sizeDelta.x;
            }
            // left is Store all's left edge and right is Take all's right edge; room is the gap
            // between them less a Margin on each side.
            var left = Edge(gui.m_stackAllButton.transform as RectTransform, parent, false);
            var right = gui.m_takeAllButton != null && gui.m_takeAllButton.gameObject.activeInHierarchy
                ? Edge(gui.m_takeAllButton.transform as RectTransform, parent, true).x
                : left.x - rowWidth - Margin * 2f;
            var room = left.x - right - Margin * 2f;
            // Only ever shrinks; with room 200 and rowWidth 286 the scale is about 0.70, and a room
            // of zero or less keeps 1.
            var scale = rowWidth > room && room > 0f ? room / rowWidth : 1f;
            // Center of the gap, minus half the scaled row, plus the scaled distance to this box's
            // center, which matches the centered pivot set next.
            var x = (left.x + right) * 0.5f - rowWidth * scale * 0.5f + (here + _box.sizeDelta.x * 0.5f) * scale;
            _box.anchorMin = _box.anchorMax = _box.pivot = new Vector2(0.5f, 0.5f);
            // Layout() runs every refresh; skip the work when nothing has moved.
            if (Mathf.Abs(_box.localScale.x - scale) > 0.001f)
                _box.localScale = new Vector3(scale, scale, 1f);
            // The y comes from Store all's edge midpoint, so the row lines up vertically with that
            // button.
            var pos = new Vector3(x, left.y, 0f);
            if ((_box.localPosition - pos).sqrMagnitude > 0.01f)
                _box.localPosition = pos;
        }

        // Sizes the label rect to the text and the box to mark, gap and label.
        private void FitLabel(float textWidth)
        {
            // Adds 2 units of slack, and skips changes under half a unit so repeated Layout calls
            // do not keep resizing.
            var width = Mathf.Ceil(textWidth) + 2f;
            if (Mathf.Abs(_labelRect.sizeDelta.x - width) < 0.5f)
                return;
            _labelRect.sizeDelta = new Vector2(width, Size);
            // The box width is mark, gap and label; Layout sums these widths to build the row.
            _box.sizeDelta = new Vector2(Size + LabelGap + width, Size);
        }

        // The middle of a rect's left or right edge, in the parent's local coordinates.
        private static Vector3 Edge(RectTransform rect, RectTransform parent, bool rightEdge)
        {
            var corners = new Vector3[4];
            // Unity returns the corners as bottom-left, top-left, top-right, bottom-right, so 0
            // and 1 form the left edge and 2 and 3 the right; converting into the parent's space
            // keeps canvas scaling out of the sums.
            rect.GetWorldCorners(corners);
            return parent.InverseTransformPoint(rightEdge ? (corners[2] + corners[3]) * 0.5f
                : (corners[0] + corners[1]) * 0.5f);
        }

        // While either checkbox shows, the container title is disabled and a marker child is added to it;
        // the title is enabled again only when that marker is present and no checkbox shows.
        private static void SyncTitle(InventoryGui gui)
        {
            var title = gui.m_containerName;
            if (title == null || gui.m_stackAllButton == null)
                return;
            var row = gui.m_stackAllButton.transform.parent;
            bool show = false;
            foreach (var name in Order)
            {
                var candidate = row.Find(name);
                if (candidate != null && candidate.gameObject.activeSelf)
                    show = true;
            }
            var hidden = title.transform.Find(TitleHidden);
            // The marker is added only when this code disables an enabled title, so a title
            // disabled by anything else is never re-enabled here.
            if (show && hidden == null && title.enabled)
            {
                title.enabled = false;
                new GameObject(TitleHidden).transform.SetParent(title.transform, false);
            }
            else if (!show && hidden != null)
            {
                // Unparenting first means a second call in the same frame no longer finds the
                // marker, since Destroy is deferred.
                hidden.SetParent(null);
                UnityEngine.Object.Destroy(hidden.gameObject);
                title.enabled = true;
            }
        }

        // The "item_background" sprite found among the images of the inventory grid's element prefab.
        private static Sprite SlotSprite(InventoryGui gui)
        {
            // When this returns null, Create keeps a plain unsliced background with the same tint.
            var element = gui.m_playerGrid?.m_elementPrefab;
            if (element == null)
                return null;
            foreach (var image in element.GetComponentsInChildren<Image>(true))
            {
                if (image.sprite != null && image.sprite.name == "item_background")
                    return image.sprite;
            }
            return null;
        }

        // 32x32 anti-aliased white checkmark, tinted through the image color.
        private static Sprite TickSprite()
        {
            // Built once and shared; it is rebuilt only if Unity destroys the sprite.
            if (_tick != null)
                return _tick;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "FentetorChestTick" };
            tex.filterMode = FilterMode.Bilinear;
            // Stroke corners in pixel units; texture rows start at the bottom, so a larger y is
            // higher.
            var a = new Vector2(6f, 16f);
            var b = new Vector2(13f, 8.5f);
            var c = new Vector2(26.5f, 25f);
            var pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Sampled at the pixel center.
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    var d = Mathf.Min(SegmentDistance(p, a, b), SegmentDistance(p, b, c));
                    // ~2.6 px stroke with a 1 px soft edge.
                    var alpha = Mathf.Clamp01(2.6f - d);
                    // The byte cast truncates: at distance 2.1 the alpha is 0.5, giving 127.
                    pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            _tick = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            return _tick;
        }

        /// <summary>
        /// Projects p onto the line through a and b and clamps t to the segment, so points beyond
        /// an end measure to that end; p = a gives t = 0 and distance 0.
        /// </summary>
        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        // The checkboxes in their row order.
        private static readonly string[] Order = { TakeName, StoreName };

        /// <summary>
        /// Label color while off; the Toggle hides the checkmark itself.
        /// </summary>
        private static readonly Color Off = new Color(0.55f, 0.53f, 0.5f, 1f);
    }
}
