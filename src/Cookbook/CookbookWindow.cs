/*
 * Builds and runs a cookbook window that lists every food and mead with its stats, station and
 * ingredients, and lets the player filter, sort and group them. The window is assembled once on a
 * separate overlay canvas. After that, Show only toggles that canvas, its raycaster, its clipping
 * masks and its tooltips. Rows and group headers are cached: each is built once per food or per
 * slot. Refresh then moves every row and header into place by a running y offset, and parks the
 * unused ones far off-screen. Prewarm spreads the same building over many calls in small time
 * slices, so the first Open has little left to do. Sorting, grouping, folding and the undiscovered
 * filter are read from and written to Plugin's settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Cookbook;

/// <summary>
///     The cookbook window: every food and mead in one sortable, groupable and searchable
///     list, on a canvas of its own above the inventory. It is built once, at its first
///     opening or in the background before, and is only shown and hidden afterwards.
/// </summary>
internal sealed class CookbookWindow
{
    /// <summary>
    /// Layout constants in canvas units. HeaderY and ListY are offsets from the window's top edge.
    /// RowHeight is both the height of each row and one wheel step's unit in Scroll.
    /// </summary>
    private const float Pad = 24f;
    private const float HeaderY = 112f;
    private const float ListY = 146f;
    private const float RowHeight = 44f;
    private const float GroupHeight = 34f;
    private const float ScrollWidth = 14f;
    /// <summary>
    /// The ingredient slider sits at SliderTop below the row's top. The clipped ingredient window
    /// is cut to that height, so the 3-unit bar fits under the icons and inside the 44-unit row.
    /// </summary>
    private const float SliderTop = 38.5f;
    private const float SliderHeight = 3f;

    // Rows and headers that are not shown are moved this far down, out of sight, rather
    // than switched off.
    private const float Parked = -100000f;
    /// <summary>
    /// The ingredients begin just right of the last column. That column ends at 768 + 130 = 898,
    /// which leaves a 7-unit gap.
    /// </summary>
    private const float IngredientsX = 905f;

    /// <summary>
    /// Left edge of each column, indexed in the same order as ColW and ColTitle. Each entry is the
    /// previous one plus the previous width: 0 + 300 = 300, 300 + 78 = 378, and so on, up to 692 +
    /// 76 = 768.
    /// </summary>
    private static readonly float[] ColX = {0f, 300f, 378f, 456f, 534f, 612f, 692f, 768f};
    private static readonly float[] ColW = {300f, 78f, 78f, 78f, 78f, 80f, 76f, 130f};
    /// <summary>
    /// The index into this array is also cast to Column in Build and Refresh. The Column enum must
    /// therefore list its members in this same order.
    /// </summary>
    private static readonly string[] ColTitle = {"Food", "Health", "Stamina", "Eitr", "Total", "Lasts", "Healing", "Made at"};

    private static readonly Color Gold = new(1f, 0.72f, 0.36f);
    private static readonly Color Body = new(0.92f, 0.9f, 0.86f);
    private static readonly Color Dim = new(0.6f, 0.58f, 0.55f);
    private static readonly Color HealthColor = new(0.95f, 0.45f, 0.4f);
    private static readonly Color StaminaColor = new(1f, 0.82f, 0.35f);
    private static readonly Color EitrColor = new(0.6f, 0.65f, 1f);
    private static readonly Color RowEven = new(1f, 1f, 1f, 0.035f);
    private static readonly Color RowOdd = new(0f, 0f, 0f, 0.12f);

    /// <summary>
    /// Sprites drawn in code on first use and shared by every window instance, since they are
    /// static.
    /// </summary>
    private static Sprite _tick;
    private static Sprite _pill;
    private static Sprite _triangle;

    private GameObject _root;
    private RectTransform _content;
    private RectTransform _view;
    private ScrollRect _scroll;
    private Toggle _undiscovered;
    private TMP_InputField _search;
    private TextMeshProUGUI _footer;
    private TMP_FontAsset _font;
    private Material _fontMaterial;
    private GameObject _tooltipPrefab;
    private float _width;
    private float _height;
    private string _query = "";
    private List<Food> _foods;
    /// <summary>
    /// One button per grouping, indexed by the GroupBy value cast to int.
    /// </summary>
    private readonly Button[] _groupButtons = new Button[3];
    private readonly TextMeshProUGUI[] _headers = new TextMeshProUGUI[ColTitle.Length];
    /// <summary>
    /// Cached row for each food. A row is built once and then only updated and moved, until Rebuild
    /// clears the cache.
    /// </summary>
    private readonly Dictionary<Food, RowView> _rows = new();
    /// <summary>
    /// Group header slots reused in order: slot 0 holds the first group shown, and so on. Slots
    /// left over are parked.
    /// </summary>
    private readonly List<GroupView> _groups = new();
    private Image _foodArrow;
    private Image _meadArrow;
    private RectTransform _meadBar;
    private TextMeshProUGUI _meadTitle;
    private Canvas _sourceCanvas;
    private Canvas _canvas;
    private CanvasScaler _scaler;
    private GraphicRaycaster _raycaster;
    /// <summary>
    /// Cooking bonus factors applied to the displayed numbers. Each UpdateRow keys its cache on
    /// these factors.
    /// </summary>
    private CookingBonus _bonus = CookingBonus.None;

    // Masks and tooltips only take part while the window is shown.
    private readonly List<RectMask2D> _masks = new();
    private readonly List<UITooltip> _tips = new();

    /// <summary>
    /// Set once every collected food has a row. Prewarm then does nothing until Rebuild resets it.
    /// </summary>
    private bool _prewarmed;
    /// <summary>
    /// Time.time at which background building may start. Zero means no start has been scheduled
    /// yet.
    /// </summary>
    private float _prewarmAt;
    /// <summary>
    /// Content offset that the glide is heading for, kept between wheel notches while _gliding is
    /// true.
    /// </summary>
    private float _target;
    private bool _gliding;

    /// <summary>
    /// Copies every CanvasScaler setting from the game's crafting canvas. Open calls this again
    /// each time, so later changes to the game's scaling are picked up. Without a source scaler,
    /// the default scaler settings stay.
    /// </summary>
    private void MatchScale()
    {
        // The scale the game draws its own canvas at, so that its fonts are the size they
        // are there.
        var source = _sourceCanvas != null ? _sourceCanvas.GetComponent<CanvasScaler>() : null;
        if (source == null || _scaler == null) return;

        _scaler.uiScaleMode = source.uiScaleMode;
        _scaler.scaleFactor = source.scaleFactor;
        _scaler.referenceResolution = source.referenceResolution;
        _scaler.screenMatchMode = source.screenMatchMode;
        _scaler.matchWidthOrHeight = source.matchWidthOrHeight;
        _scaler.referencePixelsPerUnit = source.referencePixelsPerUnit;
    }

    /// <summary>True while the window is built and shown.</summary>
    internal bool IsOpen => _root != null && _canvas != null && _canvas.enabled;

    /// <summary>True while the search box is being typed in.</summary>
    internal bool Searching => IsOpen && _search != null && _search.isFocused;

    /// <summary>Shows the window, building the grid on the first time round.</summary>
    internal void Open()
    {
        // Without the game's inventory GUI there is nothing to copy fonts, tabs or sprites from,
        // so the window is not built.
        if (InventoryGui.instance == null) return;

        var timer = Stopwatch.StartNew();

        if (_root == null) Rebuild();
        if (_root == null) return;

        var player = Player.m_localPlayer;

        // Foods are collected once. Later openings only refresh which are known, so cached rows
        // keyed by these same Food objects stay valid.
        if (_foods == null) _foods = FoodData.Collect(player);
        else FoodData.UpdateKnown(_foods, player);

        _bonus = CookingBonus.Current(player);
        MatchScale();

        // The search is emptied without firing its listener, because Refresh runs a few lines
        // below anyway.
        _query = "";
        _search.SetTextWithoutNotify("");
        // Shown before Refresh on purpose. Rows built inside Refresh register their masks and
        // enable their tooltips only when IsOpen is already true.
        Show(true);
        var rows = Refresh();
        // 1 is the top of a vertical ScrollRect, so every opening starts at the first row.
        _scroll.verticalNormalizedPosition = 1f;
        _gliding = false;

        Plugin.Log?.LogInfo($"Opened in {timer.ElapsedMilliseconds} ms: {_foods.Count} foods, " +
                         $"{_foods.Count(food => food.Known)} discovered, {rows} rows built.");
    }

    /// <summary>Glides the list towards where the mouse wheel sends it.</summary>
    internal void Scroll(float wheel, float dt)
    {
        if (!IsOpen) return;

        // The content's y offset can range from 0 (top) to its height minus the viewport's height.
        // With 2000 of content in a 600 view, the range is 1400. When the content fits, the range
        // is 0 and the wheel does nothing.
        var range = Mathf.Max(0f, _content.rect.height - _view.rect.height);
        var current = _content.anchoredPosition.y;
        if (Mathf.Abs(wheel) > 0.0001f && range > 0f)
        {
            // A fresh glide starts from where the list is now. Notches during a glide add to the
            // old target, so fast wheeling goes further.
            if (!_gliding) _target = current;
            // A positive wheel value moves towards the top. Each notch moves ScrollRows rows: with
            // ScrollRows = 3, the target moves 3 × 44 = 132 units, clamped to the range.
            _target = Mathf.Clamp(_target - Mathf.Sign(wheel) * Plugin.ScrollRows.Value * RowHeight, 0f, range);
            _gliding = true;
        }

        if (!_gliding) return;

        // This closes a fixed share of the remaining gap each frame, independent of frame rate. At
        // 60 fps, dt is about 0.0167 and the factor is 1 − e^−0.267 ≈ 0.234. A 132-unit gap
        // becomes about 101 after one frame.
        var next = Mathf.Lerp(current, _target, 1f - Mathf.Exp(-dt * 16f));
        // The glide snaps onto the target once within half a unit. Otherwise the exponential
        // approach would never quite finish and _gliding would stay on.
        if (Mathf.Abs(next - _target) < 0.5f)
        {
            next = _target;
            _gliding = false;
        }

        _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, next);
    }

    /// <summary>Removes the window from the screen, keeping it for next time.</summary>
    internal void Close()
    {
        if (_root != null) Show(false);
        // Hides any tooltip the game is currently showing, which could come from a row under the
        // mouse.
        UITooltip.HideTooltip();
    }

    /// <summary>
    ///     Turns the window on or off. Its masks and tooltips are switched with it, so that
    ///     a hidden window takes no part in clipping or hovering.
    /// </summary>
    private void Show(bool on)
    {
        _canvas.enabled = on;
        _raycaster.enabled = on;
        // Masks are added to or removed from Unity's clipping registry. While hidden, they do no
        // clipping work.
        foreach (var mask in _masks)
        {
            if (on) ClipperRegistry.Register(mask);
            else ClipperRegistry.Unregister(mask);
        }

        foreach (var tooltip in _tips) tooltip.enabled = on;
    }

    /// <summary>
    ///     Builds the window anew; its size and everything else that comes from the settings
    ///     is read while it is built.
    /// </summary>
    private void Rebuild()
    {
        // The lists are cleared before Build so that they only hold the new window's masks and
        // tooltips. The caches below held objects of the old window and are dropped with it.
        _masks.Clear();
        _tips.Clear();
        Build();
        _foods = null;
        _rows.Clear();
        _groups.Clear();
        _meadBar = null;
        _prewarmed = false;
    }

    /// <summary>
    ///     Builds the window, collects the foods and builds their rows in the background,
    ///     a few milliseconds at a time, starting five seconds after the player is there.
    /// </summary>
    internal void Prewarm()
    {
        var player = Player.m_localPlayer;
        // The background work runs only while the player exists and the window is closed, and only
        // until every row is prepared.
        if (player == null || IsOpen || InventoryGui.instance == null || _root != null && _prewarmed) return;

        // On the first call, the start is only scheduled five seconds ahead. Each later step
        // happens on a separate call: build the window, collect foods, then build rows.
        if (_root == null && _prewarmAt <= 0f)
        {
            _prewarmAt = Time.time + 5f;
            return;
        }

        if (Time.time < _prewarmAt) return;

        if (_root == null)
        {
            Rebuild();
            return;
        }

        // Collecting foods and reading the bonus take one call of their own, so no single frame
        // does both this and the window building.
        if (_foods == null)
        {
            _foods = FoodData.Collect(player);
            _bonus = CookingBonus.Current(player);
            return;
        }

        // Rows are built in slices. As soon as a call has spent more than 2 ms, it returns, and
        // the next call skips every food that already has a row.
        var timer = Stopwatch.StartNew();
        foreach (var food in _foods)
        {
            if (_rows.ContainsKey(food)) continue;

            var row = _rows[food] = BuildRow(food);
            // The row's texts are written now, so the first Refresh finds a matching Shown key and
            // does nothing to it.
            UpdateRow(food, row);
            Park(row.Rect);
            if (timer.Elapsed.TotalMilliseconds > 2d) return;
        }

        _prewarmed = true;
        _prewarmAt = 0f;
        Plugin.Log?.LogInfo($"Cookbook ready: {_rows.Count} rows prepared in the background.");
    }

    /// <summary>Throws the window away; it is built again when next needed.</summary>
    internal void Destroy()
    {
        // Only the GameObject is destroyed. The cached rows, masks and tooltips are dropped by
        // Rebuild the next time the window is built.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
    }

    private void Build()
    {
        var gui = InventoryGui.instance;
        // Font, material and tooltip prefab are borrowed from the game's inventory GUI. Text and
        // Tooltip fall back to defaults when any of them is missing.
        _font = gui.m_recipeName.font;
        _fontMaterial = gui.m_recipeName.fontSharedMaterial;
        _tooltipPrefab = gui.m_playerGrid?.m_elementPrefab?.GetComponent<UITooltip>()?.m_tooltipPrefab;
        _width = Plugin.WindowWidth.Value;
        _height = Plugin.WindowHeight.Value;
        // The game's crafting panel's root canvas is the model for scaling and sorting order.
        _sourceCanvas = gui.m_crafting != null ? gui.m_crafting.GetComponentInParent<Canvas>()?.rootCanvas : null;

        var root = new GameObject("FentetorCookbook", typeof(RectTransform));
        root.transform.SetParent(gui.transform.parent, false);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Five above the game's canvas, so the window draws over the inventory.
        canvas.sortingOrder = (_sourceCanvas != null ? _sourceCanvas.sortingOrder : 0) + 5;
        _scaler = root.AddComponent<CanvasScaler>();
        MatchScale();
        _raycaster = root.AddComponent<GraphicRaycaster>();
        _canvas = canvas;
        _root = root;

        var window = Rect("Window", root.transform);
        window.anchorMin = window.anchorMax = window.pivot = new Vector2(0.5f, 0.5f);
        window.sizeDelta = new Vector2(_width, _height);
        window.anchoredPosition = Vector2.zero;
        var background = window.gameObject.AddComponent<Image>();
        // The crafting panel's image named "Bkg" lends its sprite and look. If it is not found, a
        // dark, nearly opaque colour is used.
        CopyLook(gui.m_crafting != null
                ? gui.m_crafting.GetComponentsInChildren<Image>(true).FirstOrDefault(image => image.name == "Bkg")
                : null,
            background, new Color(0.08f, 0.07f, 0.06f, 0.96f));
        // As a raycast target, the background catches clicks, so they do not pass through the
        // window to the game underneath.
        background.raycastTarget = true;

        Place(Text(window, "Cookbook", 34f, Gold, TextAlignmentOptions.Left).rectTransform, Pad, 14f, 400f, 44f);
        var close = Text(window, "X", 28f, Body, TextAlignmentOptions.Center);
        Place(close.rectTransform, _width - Pad - 36f, 14f, 36f, 36f);
        close.raycastTarget = true;
        // TextMeshPro labels are made clickable by turning on raycasting; the Button then uses the
        // label itself as its hit area.
        close.gameObject.AddComponent<Button>().onClick.AddListener(Plugin.CloseWindow);

        // The right edge of the box is placed 20 units left of the close button, which is 36 wide
        // and sits Pad from the window's right edge.
        _search = SearchBox(window, _width - Pad - 36f - 20f - 380f, 16f, 380f, 38f);
        _search.onValueChanged.AddListener(text =>
        {
            // A null text becomes "", and whitespace is trimmed, so a query of only spaces behaves
            // as no search.
            _query = (text ?? "").Trim();
            Refresh();
            // Each change of the search jumps to the top and cancels any glide, because the old
            // scroll offset would point into a different list.
            _scroll.verticalNormalizedPosition = 1f;
            _gliding = false;
        });

        // The box starts from the saved setting. Each change is written back to
        // Plugin.ShowUndiscovered, which Refresh reads.
        _undiscovered = Checkbox(window, "Show undiscovered", Pad, 66f);
        _undiscovered.SetIsOnWithoutNotify(Plugin.ShowUndiscovered.Value);
        _undiscovered.onValueChanged.AddListener(on =>
        {
            Plugin.ShowUndiscovered.Value = on;
            Refresh();
        });

        // The grouping buttons are copies of the game's own crafting tab.
        Place(Text(window, "Group by", 20f, Dim, TextAlignmentOptions.Right).rectTransform, 300f, 64f, 110f, GroupHeight);
        var groupNames = new[] {"Type", "Station", "None"};
        for (var i = 0; i < groupNames.Length; i++)
        {
            var index = i;
            // The game's crafting tab is cloned for its look. Its onClick is replaced with a new
            // event so the game's own listeners do not run.
            var tab = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, window, false);
            tab.name = "Group" + groupNames[i];
            var button = tab.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() =>
            {
                // The captured loop index is cast to GroupBy. So the order "Type", "Station",
                // "None" must match the order of the GroupBy enum.
                Plugin.Grouping.Value = (GroupBy) index;
                Refresh();
            });
            // Every TMP text inside the clone is overwritten, whatever the game's tab holds.
            foreach (var label in tab.GetComponentsInChildren<TMP_Text>(true)) label.text = groupNames[i];
            Place((RectTransform) tab.transform, 420f + i * 132f, 62f, 124f, 38f);
            _groupButtons[i] = button;
        }

        var header = Rect("Header", window);
        Place(header, Pad, HeaderY, _width - 2f * Pad - ScrollWidth - 6f, 30f);
        for (var i = 0; i < ColTitle.Length; i++)
        {
            var column = (Column) i;
            var cell = Rect("Col" + ColTitle[i], header);
            Place(cell, ColX[i], 0f, ColW[i], 30f);
            // A fully transparent Image gives the Button something to raycast against without
            // drawing anything.
            cell.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            cell.gameObject.AddComponent<Button>().onClick.AddListener(() => SortBy(column));
            var title = Text(cell, ColTitle[i], 19f, Gold, i == 0 ? TextAlignmentOptions.Left : TextAlignmentOptions.Center);
            // The first column's title is inset 34 units, leaving room for the food fold arrow
            // placed at x 4.
            Stretch(title.rectTransform, i == 0 ? 34f : 0f);
            _headers[i] = title;
        }

        var foodToggle = Rect("FoodArrow", header);
        Place(foodToggle, 4f, 0f, 30f, 30f);
        foodToggle.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        foodToggle.gameObject.AddComponent<Button>().onClick.AddListener(ToggleFood);
        _foodArrow = Arrow(foodToggle, 8f, 8f);
        Tooltip(foodToggle.gameObject, "Food", "Click to fold the food list away, or to open it again.");
        Place(Text(header, "Ingredients", 19f, Dim, TextAlignmentOptions.Left).rectTransform, IngredientsX, 0f, 200f, 30f);

        _view = Rect("List", window);
        // 48 units are kept below the list for the footer, which Build places 40 units above the
        // bottom edge.
        var listHeight = _height - ListY - 48f;
        Place(_view, Pad, ListY, _width - 2f * Pad - ScrollWidth - 6f, listHeight);
        _view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.28f);
        AddMask(_view.gameObject);

        _content = Rect("Content", _view);
        _content.anchorMin = new Vector2(0f, 1f);
        _content.anchorMax = new Vector2(1f, 1f);
        _content.pivot = new Vector2(0.5f, 1f);
        _content.anchoredPosition = Vector2.zero;
        // The content is anchored across the top of the view with a height of zero. Refresh sets
        // its height to the laid-out rows.
        _content.sizeDelta = new Vector2(0f, 0f);

        // The wheel is handled by Scroll, which glides; the scroll rect only takes drags
        // and the bar.
        _scroll = _view.gameObject.AddComponent<ScrollRect>();
        _scroll.content = _content;
        _scroll.viewport = _view;
        _scroll.horizontal = false;
        _scroll.vertical = true;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        // Zero sensitivity keeps ScrollRect from using the wheel, so the wheel reaches only
        // Scroll's glide. Without inertia, a drag stops as soon as it is released.
        _scroll.scrollSensitivity = 0f;
        _scroll.inertia = false;

        if (gui.m_recipeListScroll != null)
        {
            var bar = UnityEngine.Object.Instantiate(gui.m_recipeListScroll.gameObject, window, false).GetComponent<Scrollbar>();
            bar.name = "Scrollbar";
            // Like the group tabs, the cloned scrollbar loses the game's listeners. ScrollRect
            // then adds its own when it is assigned below.
            bar.onValueChanged = new Scrollbar.ScrollEvent();
            bar.direction = Scrollbar.Direction.BottomToTop;
            Place((RectTransform) bar.transform, _width - Pad - ScrollWidth, ListY, ScrollWidth, listHeight);
            _scroll.verticalScrollbar = bar;
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }

        _footer = Text(window, "", 18f, Dim, TextAlignmentOptions.Left);
        Place(_footer.rectTransform, Pad, _height - 40f, _width - 2f * Pad, 28f);
        // The window is built hidden. Open or Prewarm decides when it first appears.
        Show(false);
    }

    /// <summary>
    ///     Sorts by the clicked column, or turns the order round when it already is the one;
    ///     numbers start with the largest, names with A.
    /// </summary>
    private void SortBy(Column column)
    {
        if (Plugin.SortColumn.Value == column)
        {
            Plugin.SortDescending.Value = !Plugin.SortDescending.Value;
        }
        else
        {
            Plugin.SortColumn.Value = column;
            // A new column starts descending for numbers, so the largest value is on top. Name and
            // Station start ascending, from A.
            Plugin.SortDescending.Value = column != Column.Name && column != Column.Station;
        }

        Refresh();
    }

    /// <summary>Lays out the list for the current filter, grouping and order.</summary>
    /// <returns>The number of rows that had to be built for it.</returns>
    private int Refresh()
    {
        if (_root == null || _foods == null) return 0;

        var timer = Stopwatch.StartNew();
        var showAll = Plugin.ShowUndiscovered.Value;
        // A food is shown when it is known, or when undiscovered foods are shown, and it matches
        // the query. The list is sorted once and then split into foods and meads, so each part
        // keeps that order.
        var shown = _foods.Where(food => (food.Known || showAll) && Matches(food, _query)).ToList();
        shown.Sort(Compare);
        var foods = shown.Where(food => !food.IsMead).ToList();
        var meads = shown.Where(food => food.IsMead).ToList();

        // A search opens both lists, whatever their arrows say.
        var foodOpen = _query.Length > 0 || Plugin.ShowFood.Value;
        var meadsOpen = _query.Length > 0 || Plugin.ShowMeads.Value;
        SetArrow(_foodArrow, foodOpen);

        var grouping = Plugin.Grouping.Value;
        // The button of the active grouping is made non-interactable, which shows it as the
        // selected tab.
        for (var i = 0; i < _groupButtons.Length; i++) _groupButtons[i].interactable = (int) grouping != i;

        for (var i = 0; i < _headers.Length; i++)
        {
            var sorted = (int) Plugin.SortColumn.Value == i;
            // The sorted column's title gets a small "v" for descending or "^" for ascending.
            _headers[i].text = ColTitle[i] + (sorted ? Plugin.SortDescending.Value ? " <size=70%>v</size>" : " <size=70%>^</size>" : "");
            _headers[i].color = sorted ? Color.white : Gold;
        }

        var built = 0;
        var visible = new HashSet<Food>();
        var y = 0f;
        var groups = 0;
        // y is the running offset in content units from the top. Each row adds RowHeight and each
        // header adds GroupHeight + 6, so y ends as the total height.
        if (foodOpen && grouping == GroupBy.None)
        {
            y = PlaceRows(foods, y, visible, ref built);
        }
        else if (foodOpen)
        {
            // Type groups are ordered by their Type key and labelled with its display name.
            // Station groups are ordered by name, with "Gathered" given the key "zzz" so it sorts
            // after ordinary station names.
            var grouped = grouping == GroupBy.Type
                ? foods.GroupBy(food => food.Type).OrderBy(group => group.Key)
                    .Select(group => new KeyValuePair<string, List<Food>>(FoodData.TypeName(group.Key), group.ToList()))
                : foods.GroupBy(food => food.StationGroup).OrderBy(group => group.Key == "Gathered" ? "zzz" : group.Key)
                    .Select(group => new KeyValuePair<string, List<Food>>(group.Key, group.ToList()));

            foreach (var group in grouped)
            {
                // Type groups take their colour from the type of their first member. Station
                // groups are all gold.
                var color = grouping == GroupBy.Type ? FoodData.TypeColor(group.Value[0].Type) : Gold;
                y = PlaceGroupHeader(groups++, group.Key, group.Value.Count, color, y);
                y = PlaceRows(group.Value, y, visible, ref built);
            }
        }

        // Header slots beyond the number of groups used this time are moved out of sight, for
        // example after switching from Type to Station grouping.
        for (var i = groups; i < _groups.Count; i++) Park(_groups[i].Rect);

        // The mead bar appears only when some meads pass the filter. It stays even when the mead
        // list is folded, since the bar is where the mead list is opened again.
        if (meads.Count > 0)
        {
            y = PlaceMeadBar(meads.Count, meadsOpen, y);
            if (meadsOpen) y = PlaceRows(meads, y, visible, ref built);
        }
        else if (_meadBar != null)
        {
            Park(_meadBar);
        }

        // Every cached row that was not placed this time is parked. This covers filtered-out foods
        // and rows in folded lists.
        foreach (var row in _rows)
        {
            if (!visible.Contains(row.Key)) Park(row.Value.Rect);
        }

        // 6 units of padding below the last item. This height bounds both ScrollRect's dragging
        // and Scroll's range.
        _content.sizeDelta = new Vector2(0f, y + 6f);

        // The footer counts use all collected foods, not only the shown ones. For example, 40
        // foods with 12 meads gives "of 28 foods" and "of 12 meads".
        var meadCount = _foods.Count(food => food.IsMead);
        _footer.text = (_query.Length > 0
                           ? $"<color=#ffb85c>{shown.Count} {(shown.Count == 1 ? "result" : "results")} with \"{_query}\".</color>   "
                           : "") +
                       $"Discovered {_foods.Count(food => food.Known && !food.IsMead)} of {_foods.Count - meadCount} foods, " +
                       $"{_foods.Count(food => food.Known && food.IsMead)} of {meadCount} meads.   " +
                       "Click a column to sort; hover a food for its details." +
                       (_bonus.Active ? $"   <color=#8fd17a>Green: your Cooking skill bonus (Cooking {_bonus.Skill:0}).</color>" : "");

        // Only slow refreshes are logged, those over 5 ms.
        if (timer.ElapsedMilliseconds > 5L)
            Plugin.Log?.LogInfo($"Refresh: {timer.ElapsedMilliseconds} ms, {built} rows built.");

        return built;
    }

    private void ToggleFood()
    {
        // While a search is typed, both lists are forced open, so folding would have no visible
        // effect and is ignored.
        if (_query.Length > 0) return;
        Plugin.ShowFood.Value = !Plugin.ShowFood.Value;
        Refresh();
        _scroll.verticalNormalizedPosition = 1f;
        _gliding = false;
    }

    private void ToggleMeads()
    {
        if (_query.Length > 0) return;
        Plugin.ShowMeads.Value = !Plugin.ShowMeads.Value;
        Refresh();
    }

    /// <summary>True when the food's name or one of its ingredients holds the query.</summary>
    private static bool Matches(Food food, string query)
    {
        // An empty query matches every food. Otherwise the name, then each ingredient's name, is
        // checked for the query, ignoring case.
        if (query.Length == 0 || Contains(food.Name, query)) return true;
        foreach (var ingredient in food.Ingredients)
        {
            if (Contains(ingredient.Name, query)) return true;
        }

        return false;
    }

    private static bool Contains(string text, string part)
    {
        // A null name never matches. Ordinal, case-insensitive comparison finds "MEAT" in "Cooked
        // meat".
        return text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private float PlaceRows(List<Food> foods, float y, HashSet<Food> visible, ref int built)
    {
        var index = 0;
        foreach (var food in foods)
        {
            // A missing row is built on the spot and counted in built, which Open reports in its
            // log.
            if (!_rows.TryGetValue(food, out var row))
            {
                _rows[food] = row = BuildRow(food);
                built++;
            }

            UpdateRow(food, row);
            // The even/odd striping restarts with each call, so every group begins with the
            // lighter RowEven stripe.
            row.Background.color = index++ % 2 == 0 ? RowEven : RowOdd;
            // Rows are anchored at the content's top, so a downward offset y becomes a negative
            // anchored y.
            row.Rect.anchoredPosition = new Vector2(0f, -y);
            visible.Add(food);
            y += RowHeight;
        }

        return y;
    }

    private float PlaceMeadBar(int count, bool open, float y)
    {
        // Built on first use and placed at the parked position, so it never flashes at the top
        // before being laid out.
        if (_meadBar == null)
        {
            _meadBar = Rect("Meads", _content);
            Place(_meadBar, 0f, -Parked, _view.rect.width, GroupHeight);
            _meadBar.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            _meadBar.gameObject.AddComponent<Button>().onClick.AddListener(ToggleMeads);
            _meadArrow = Arrow(_meadBar, 12f, 10f);
            _meadTitle = Text(_meadBar, "", 22f, Gold, TextAlignmentOptions.Left);
            Place(_meadTitle.rectTransform, 34f, 0f, 260f, GroupHeight);
            Place(Text(_meadBar, "Effect", 19f, Gold, TextAlignmentOptions.Left).rectTransform, ColX[1] + 6f, 0f, 200f, GroupHeight);
            Place(Text(_meadBar, ColTitle[5], 19f, Gold, TextAlignmentOptions.Center).rectTransform, ColX[5], 0f, ColW[5], GroupHeight);
            var line = Rect("Line", _meadBar).gameObject.AddComponent<Image>();
            line.raycastTarget = false;
            line.color = new Color(Gold.r, Gold.g, Gold.b, 0.45f);
            Place(line.rectTransform, 8f, 30f, _view.rect.width - 16f, 2f);
        }

        _meadTitle.text = $"Meads  <size=75%><color=#9a948a>({count})</color></size>";
        SetArrow(_meadArrow, open);
        // Drawn 4 units below y. It takes GroupHeight plus 6 units in total, the same spacing as a
        // group header.
        _meadBar.anchoredPosition = new Vector2(0f, -(y + 4f));
        return y + GroupHeight + 6f;
    }

    private float PlaceGroupHeader(int index, string name, int count, Color color, float y)
    {
        // Slots are only ever appended. Index i is always requested after index i − 1, so the list
        // grows one slot at a time.
        if (index >= _groups.Count) _groups.Add(BuildGroupHeader());

        var group = _groups[index];
        group.Text.text = $"{name}  <size=75%><color=#9a948a>({count})</color></size>";
        group.Text.color = color;
        group.Line.color = new Color(color.r, color.g, color.b, 0.45f);
        group.Rect.anchoredPosition = new Vector2(0f, -(y + 4f));
        return y + GroupHeight + 6f;
    }

    private static void Park(RectTransform rect)
    {
        // The write is skipped when the rect is already parked, so a repeated Refresh does not
        // touch the rects of rows that stay hidden.
        if (rect.anchoredPosition.y != Parked) rect.anchoredPosition = new Vector2(0f, Parked);
    }

    private int Compare(Food a, Food b)
    {
        int result;
        switch (Plugin.SortColumn.Value)
        {
            case Column.Health:
                result = a.Health.CompareTo(b.Health);
                break;
            case Column.Stamina:
                result = a.Stamina.CompareTo(b.Stamina);
                break;
            case Column.Eitr:
                result = a.Eitr.CompareTo(b.Eitr);
                break;
            case Column.Total:
                result = a.Total.CompareTo(b.Total);
                break;
            case Column.Duration:
                result = a.Duration.CompareTo(b.Duration);
                break;
            case Column.Healing:
                result = a.Healing.CompareTo(b.Healing);
                break;
            case Column.Station:
                result = string.Compare(a.Station, b.Station, StringComparison.OrdinalIgnoreCase);
                break;
            default:
                result = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                break;
        }

        // Reversing the primary comparison only. Ties fall through to the ascending name below.
        if (Plugin.SortDescending.Value) result = -result;

        // Ties fall back on the name, always from A.
        return result == 0 ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) : result;
    }

    private GroupView BuildGroupHeader()
    {
        var rect = Rect("Group", _content);
        // Place negates y, so passing −Parked leaves the header at the parked y until
        // PlaceGroupHeader moves it.
        Place(rect, 0f, -Parked, _view.rect.width, GroupHeight);
        var text = Text(rect, "", 22f, Gold, TextAlignmentOptions.Left);
        Place(text.rectTransform, 10f, 0f, 500f, 30f);
        var line = Rect("Line", rect).gameObject.AddComponent<Image>();
        line.raycastTarget = false;
        Place(line.rectTransform, 8f, 30f, _view.rect.width - 16f, 2f);
        return new GroupView {Rect = rect, Text = text, Line = line};
    }

    private RowView BuildRow(Food food)
    {
        var row = new RowView();
        row.Rect = Rect("Row", _content);
        Place(row.Rect, 0f, -Parked, _view.rect.width, RowHeight);
        row.Background = row.Rect.gameObject.AddComponent<Image>();
        row.Background.raycastTarget = false;
        // The CanvasGroup fades the whole row to 45% for undiscovered foods. This includes icons
        // and ingredients.
        row.Group = row.Rect.gameObject.AddComponent<CanvasGroup>();

        var icon = Icon(row.Rect, food.Icon, 6f, 4f, 36f);
        if (_tooltipPrefab != null)
        {
            // The main icon gets a LazyTooltip holding the food and a UITooltip. UpdateRow resets
            // it whenever the row's displayed state changes.
            row.Tooltip = icon.gameObject.AddComponent<LazyTooltip>();
            row.Tooltip.Food = food;
            row.Tooltip.Tooltip = AddTip(icon.gameObject);
            row.Tooltip.Tooltip.m_tooltipPrefab = _tooltipPrefab;
        }

        row.Name = Text(row.Rect, "", 20f, Body, TextAlignmentOptions.Left);
        Place(row.Name.rectTransform, 50f, 0f, ColW[0] - 54f, RowHeight);

        // Meads only have the lasts and made at cells; their effect takes the room of the rest.
        for (var i = 1; i < ColTitle.Length; i++)
        {
            // For meads, only columns 5 (Lasts) and 7 (Made at) get cells. The other slots in
            // Cells stay null, which is why UpdateRow returns early for meads.
            if (food.IsMead && i != 5 && i != 7) continue;
            row.Cells[i] = Text(row.Rect, "", i == 7 ? 17f : 20f, Body, TextAlignmentOptions.Center);
            Place(row.Cells[i].rectTransform, ColX[i], 0f, ColW[i], RowHeight);
        }

        if (food.IsMead)
        {
            var effect = Text(row.Rect, food.Effect, 16f, Body, TextAlignmentOptions.Left);
            Place(effect.rectTransform, ColX[1] + 6f, 0f, ColX[5] - ColX[1] - 8f, RowHeight);
            effect.raycastTarget = true;
            Tooltip(effect.gameObject, food.Name, food.EffectTip);
        }

        // Column 7 exists for every food, so the station text is always set. A yield above 1 is
        // appended, for example "x3".
        row.Cells[7].text = food.Station + (food.Yield > 1 ? $" <color=#9a948a>x{food.Yield}</color>" : "");

        // The space from IngredientsX to the row's right edge, keeping 6 units of margin. With a
        // 1200-wide view, this is 1200 − 6 − 905 = 289.
        var room = _view.rect.width - 6f - IngredientsX;
        var window = Rect("Ingredients", row.Rect);
        Place(window, IngredientsX, 0f, room, RowHeight);
        var strip = Rect("Strip", window);
        Place(strip, 0f, 0f, room, RowHeight);

        var x = 0f;
        Ingredient previous = null;
        foreach (var ingredient in food.Ingredients)
        {
            // A divider goes before an ingredient marked Apart, unless the previous ingredient was
            // followed by "=". Each divider takes 8 units.
            if (ingredient.Apart && previous != null && !previous.Before)
            {
                Divider(strip, x, ingredient.Nested);
                x += 8f;
            }

            var image = Icon(strip, ingredient.Icon, x, 6f, 32f);
            Tooltip(image.gameObject, ingredient.Name,
                $"{ingredient.Amount}x {ingredient.Name}" + (ingredient.Note != null ? "\n" + ingredient.Note : ""));
            // The amount is drawn over the icon's bottom-right corner only when more than one is
            // needed.
            if (ingredient.Amount > 1)
            {
                var amount = Text(strip, ingredient.Amount.ToString(), 15f, Color.white, TextAlignmentOptions.BottomRight);
                amount.outlineWidth = 0.25f;
                amount.outlineColor = Color.black;
                Place(amount.rectTransform, x, 6f, 36f, 36f);
            }

            // Each icon takes 32 units plus an 8-unit gap. An "=" after an ingredient adds 12
            // more.
            x += 40f;
            if (ingredient.Before)
            {
                Place(Text(strip, "=", 20f, Dim, TextAlignmentOptions.Center).rectTransform, x - 4f, 0f, 16f, RowHeight);
                x += 12f;
            }

            previous = ingredient;
        }

        // x − 4 is the strip's real width without the last gap. For example, 8 plain icons need 8
        // × 40 − 4 = 316, which exceeds 289 and gets a slider.
        if (x - 4f > room) AddSlider(window, strip, room, x - 4f);

        // Gathered foods with no ingredients show a note in place of the empty strip.
        if (food.Ingredients.Count == 0 && food.StationGroup == "Gathered")
            Place(Text(row.Rect, "found in the world", 16f, Dim, TextAlignmentOptions.Left).rectTransform, IngredientsX, 0f, 220f, RowHeight);

        return row;
    }

    private static void Divider(RectTransform strip, float x, bool nested)
    {
        var rect = Rect("Divider", strip);
        // Dividers between nested ingredients are half as tall, 16 against 32, and centred lower.
        Place(rect, x - 1f, nested ? 14f : 6f, 2f, nested ? 16f : 32f);
        var image = rect.gameObject.AddComponent<Image>();
        image.color = Dim;
        image.raycastTarget = false;
    }

    /// <summary>
    ///     Clips an ingredient strip that is too long for its room and puts a thin slider
    ///     under it, which can be dragged, as can the strip itself.
    /// </summary>
    private void AddSlider(RectTransform window, RectTransform strip, float room, float needed)
    {
        // The window is cut to SliderTop in height and masked. The strip keeps its full width
        // inside, and only the part inside the window is drawn.
        window.sizeDelta = new Vector2(room, SliderTop);
        AddMask(window.gameObject);
        window.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        strip.sizeDelta = new Vector2(needed, RowHeight);
        strip.anchoredPosition = new Vector2(0f, 4f);

        // The slider is a sibling of the window, under the row, so the window's mask does not clip
        // it.
        var slider = Rect("Slider", window.parent);
        Place(slider, IngredientsX, SliderTop, room, SliderHeight);
        Rounded(slider.gameObject.AddComponent<Image>(), new Color(0f, 0f, 0f, 0.11f));
        var area = Rect("Area", slider);
        Stretch(area, 0f);
        var handle = Rect("Handle", area);
        Stretch(handle, 0f);
        var handleImage = handle.gameObject.AddComponent<Image>();
        Rounded(handleImage, new Color(Gold.r, Gold.g, Gold.b, 0.25f));

        var bar = slider.gameObject.AddComponent<Scrollbar>();
        bar.navigation = new Navigation {mode = Navigation.Mode.None};
        bar.direction = Scrollbar.Direction.LeftToRight;
        bar.handleRect = handle;
        bar.targetGraphic = handleImage;
        // The handle's share of the bar is the visible fraction. With 289 of 316 visible, the size
        // is about 0.915.
        bar.size = room / needed;
        bar.value = 0f;
        // A value from 0 to 1 slides the strip left by up to needed − room. With 316 − 289 = 27,
        // value 1 shifts it 27 units.
        bar.onValueChanged.AddListener(value => strip.anchoredPosition = new Vector2(-value * (needed - room), 4f));

        // DragSlider gets the bar and the hidden width, so dragging the strip itself can move the
        // same bar.
        var drag = window.gameObject.AddComponent<DragSlider>();
        drag.Bar = bar;
        drag.Hidden = needed - room;
    }

    /// <summary>
    ///     Writes a row's texts, unless they already show this discovery state and cooking
    ///     bonus.
    /// </summary>
    private void UpdateRow(Food food, RowView view)
    {
        var bonus = _bonus;
        // The cache key combines discovery with every bonus factor. A row is rewritten only when
        // one of them changed since the last write.
        var shown = $"{food.Known}|{bonus.Health}|{bonus.Stamina}|{bonus.Eitr}|{bonus.Healing}|{bonus.Duration}";
        if (view.Shown == shown) return;

        view.Shown = shown;
        if (view.Tooltip != null) view.Tooltip.Reset();
        view.Group.alpha = food.Known ? 1f : 0.45f;
        // Undiscovered foods still show their name, with a dimmed note after it.
        view.Name.text = food.Known ? food.Name : food.Name + " <size=75%><color=#9a948a>(not found yet)</color></size>";
        view.Name.color = food.Known ? Body : Dim;

        if (food.IsMead)
        {
            view.Cells[5].text = Minutes(food.Duration);
            return;
        }

        Number(view.Cells[1], food.Health, bonus.Health, HealthColor, "0");
        Number(view.Cells[2], food.Stamina, bonus.Stamina, StaminaColor, "0");
        Number(view.Cells[3], food.Eitr, bonus.Eitr, EitrColor, "0");
        // The bonus for Total is combined into one factor. Health 50 × 1.1 plus Stamina 30 × 1.1
        // gives 88. With a Total of 80, the factor is 88 / 80 = 1.1, and the cell shows "80 +8".
        var boosted = food.Health * bonus.Health + food.Stamina * bonus.Stamina + food.Eitr * bonus.Eitr;
        Number(view.Cells[4], food.Total, boosted / Mathf.Max(food.Total, 0.0001f), Body, "0");
        // The bonus is the difference of the rounded minutes. 1800 s with a factor of 1.1 gives 33
        // − 30, so the cell shows "30m +3".
        view.Cells[5].text = Minutes(food.Duration) +
                             Extra(Mathf.Round(food.Duration * bonus.Duration / 60f) - Mathf.Round(food.Duration / 60f), "0");
        Number(view.Cells[6], food.Healing, bonus.Healing, Body, "0.#");
    }

    private static void Number(TextMeshProUGUI cell, float value, float factor, Color color, string format)
    {
        // Zero or negative values show a dim dash and no bonus.
        if (value <= 0f)
        {
            cell.text = "-";
            cell.color = Dim;
            return;
        }

        cell.text = value.ToString(format) + Extra(value * factor - value, format);
        cell.color = color;
    }

    /// <summary>The green bonus behind a value, when it is large enough to show.</summary>
    private static string Extra(float extra, string format)
    {
        // Bonuses below 0.5 are hidden, since "0" would round them away. With the "0.#" format,
        // anything from 0.05 up shows, for example "+0.1".
        if (extra >= 0.5f || format == "0.#" && extra >= 0.05f)
            return " <size=70%><color=#8fd17a>+" + extra.ToString(format) + "</color></size>";
        return "";
    }

    private static string Minutes(float seconds)
    {
        // Below a minute, seconds are shown: 45 gives "45s". From 60 up, rounded minutes are
        // shown: 100 gives "2m".
        if (seconds <= 0f) return "-";
        return seconds >= 60f ? $"{Mathf.RoundToInt(seconds / 60f)}m" : $"{Mathf.RoundToInt(seconds)}s";
    }

    private Toggle Checkbox(RectTransform parent, string label, float x, float y)
    {
        var box = Rect("Checkbox", parent);
        Place(box, x, y, 280f, 30f);

        var background = Rect("Background", box);
        Place(background, 0f, 3f, 24f, 24f);
        var backImage = background.gameObject.AddComponent<Image>();
        var slot = SlotSprite();
        if (slot != null)
        {
            backImage.sprite = slot;
            backImage.type = Image.Type.Sliced;
        }

        backImage.color = new Color(0f, 0f, 0f, 0.5f);

        var check = Rect("Checkmark", background);
        Place(check, -4f, -4f, 32f, 32f);
        var tick = check.gameObject.AddComponent<Image>();
        tick.sprite = TickSprite();
        tick.color = new Color(0.044f, 1f, 0f, 1f);
        tick.raycastTarget = false;

        Place(Text(box, label, 20f, Color.white, TextAlignmentOptions.Left).rectTransform, 34f, 0f, 246f, 30f);
        // A transparent Image on the whole box makes the label area clickable as well.
        box.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

        var toggle = box.gameObject.AddComponent<Toggle>();
        toggle.targetGraphic = backImage;
        // The Toggle shows or hides the tick graphic as it is switched.
        toggle.graphic = tick;
        return toggle;
    }

    private TMP_InputField SearchBox(RectTransform parent, float x, float y, float width, float height)
    {
        var box = Rect("Search", parent);
        Place(box, x, y, width, height);

        // Kept inactive while the field is put together, so that it wakes up complete.
        box.gameObject.SetActive(false);
        var background = box.gameObject.AddComponent<Image>();
        var slot = SlotSprite();
        if (slot != null)
        {
            background.sprite = slot;
            background.type = Image.Type.Sliced;
        }

        background.color = new Color(0f, 0f, 0f, 0.6f);

        var area = Rect("Text Area", box);
        area.anchorMin = Vector2.zero;
        area.anchorMax = Vector2.one;
        area.offsetMin = new Vector2(12f, 2f);
        // The text area leaves 34 units on the right for the clear button.
        area.offsetMax = new Vector2(-34f, -2f);
        AddMask(area.gameObject);

        var placeholder = Text(area, "Search food or ingredient...", 19f, Dim, TextAlignmentOptions.Left);
        Stretch(placeholder.rectTransform, 0f);
        placeholder.fontStyle = FontStyles.Italic;
        var input = Text(area, "", 19f, Body, TextAlignmentOptions.Left);
        Stretch(input.rectTransform, 0f);
        input.richText = false;

        var field = box.gameObject.AddComponent<TMP_InputField>();
        field.textViewport = area;
        field.textComponent = input;
        field.placeholder = placeholder;
        field.targetGraphic = background;
        if (_font != null) field.fontAsset = _font;
        field.pointSize = 19f;
        field.characterLimit = 40;
        field.richText = false;
        field.customCaretColor = true;
        field.caretColor = Body;
        field.caretWidth = 2;
        field.selectionColor = new Color(Gold.r, Gold.g, Gold.b, 0.35f);
        box.gameObject.SetActive(true);

        var clear = Text(box, "x", 22f, Dim, TextAlignmentOptions.Center);
        Place(clear.rectTransform, width - 32f, 0f, 30f, height);
        clear.raycastTarget = true;
        // Setting text to "" fires onValueChanged. So the query, list and scroll position are
        // reset through the listener in Build.
        clear.gameObject.AddComponent<Button>().onClick.AddListener(() => field.text = "");
        return field;
    }

    /// <summary>The background of the game's inventory slots, when it can be found.</summary>
    private static Sprite SlotSprite()
    {
        // Looks for the slot background sprite by name among the images of the game's inventory
        // slot prefab. It returns null when the prefab or sprite is absent, and callers then keep
        // a plain coloured image.
        var prefab = InventoryGui.instance?.m_playerGrid?.m_elementPrefab;
        if (prefab == null) return null;

        foreach (var image in prefab.GetComponentsInChildren<Image>(true))
        {
            if (image.sprite != null && image.sprite.name == "item_background") return image.sprite;
        }

        return null;
    }

    private static Sprite TickSprite()
    {
        if (_tick != null) return _tick;

        // Draws an anti-aliased tick: two line segments, from start to corner and from corner to
        // end, in 32 × 32 pixels.
        var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) {name = "FentetorTick"};
        texture.filterMode = FilterMode.Bilinear;
        var start = new Vector2(6f, 16f);
        var corner = new Vector2(13f, 8.5f);
        var end = new Vector2(26.5f, 25f);
        var pixels = new Color32[32 * 32];
        for (var y = 0; y < 32; y++)
        {
            for (var x = 0; x < 32; x++)
            {
                var point = new Vector2(x + 0.5f, y + 0.5f);
                var distance = Mathf.Min(SegmentDistance(point, start, corner), SegmentDistance(point, corner, end));
                // Pixels within 1.6 units of either segment are opaque. The alpha falls to zero
                // linearly by 2.6 units, which gives a soft edge about one pixel wide.
                var alpha = Mathf.Clamp01(2.6f - distance);
                pixels[y * 32 + x] = new Color32(255, 255, 255, (byte) (alpha * 255f));
            }
        }

        texture.SetPixels32(pixels);
        // Uploads and marks the texture non-readable, which frees its CPU copy. The cached sprite
        // is made once and shared.
        texture.Apply(false, true);
        _tick = Sprite.Create(texture, new UnityEngine.Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
        _tick.name = "FentetorTick";
        return _tick;
    }

    /// <summary>Gives the image a sliced sprite with round ends, and the colour.</summary>
    private static void Rounded(Image image, Color color)
    {
        if (_pill == null)
        {
            var texture = new Texture2D(18, 18, TextureFormat.RGBA32, false) {name = "FentetorPill"};
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[18 * 18];
            for (var y = 0; y < 18; y++)
            {
                for (var x = 0; x < 18; x++)
                {
                    // Distance from the centre, minus a 1-pixel flat middle, clamped at zero. The
                    // result is a square with corners rounded to a radius of 8.
                    var dx = Mathf.Max(0f, Mathf.Abs(x + 0.5f - 9f) - 1f);
                    var dy = Mathf.Max(0f, Mathf.Abs(y + 0.5f - 9f) - 1f);
                    var alpha = Mathf.Clamp01(8f - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    pixels[y * 18 + x] = new Color32(255, 255, 255, (byte) (alpha * 255f));
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            // The 8-pixel borders make the ends slice as round caps at any length.
            _pill = Sprite.Create(texture, new UnityEngine.Rect(0f, 0f, 18f, 18f), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(8f, 8f, 8f, 8f));
            _pill.name = "FentetorPill";
        }

        image.sprite = _pill;
        image.type = Image.Type.Sliced;
        // This scales the 8-pixel borders down by 16/3. With a canvas reference of 100 pixels per
        // unit, each border draws 1.5 units, so the 3-unit slider gets fully round ends.
        image.pixelsPerUnitMultiplier = 5.3333335f;
        image.color = color;
    }

    private static Sprite TriangleSprite()
    {
        if (_triangle != null) return _triangle;

        var texture = new Texture2D(28, 28, TextureFormat.RGBA32, false) {name = "FentetorTriangle"};
        texture.filterMode = FilterMode.Bilinear;
        var pixels = new Color32[28 * 28];
        for (var y = 0; y < 28; y++)
        {
            for (var x = 0; x < 28; x++)
            {
                var u = (x + 0.5f) / 28f;
                var v = (y + 0.5f) / 28f;
                // In texture coordinates, v grows upwards. The triangle has its apex at v 0.1 and
                // widens to a half-width of 0.45 at its base at v 0.85, so it points down.
                // Multiplying by 28 and adding 0.5 blends the edge over one pixel.
                var alpha = Mathf.Clamp01(Mathf.Min(0.45f * (v - 0.1f) / 0.75f - Mathf.Abs(u - 0.5f), 0.85f - v) * 28f + 0.5f);
                pixels[y * 28 + x] = new Color32(255, 255, 255, (byte) (alpha * 255f));
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        _triangle = Sprite.Create(texture, new UnityEngine.Rect(0f, 0f, 28f, 28f), new Vector2(0.5f, 0.5f), 100f);
        _triangle.name = "FentetorTriangle";
        return _triangle;
    }

    private static Image Arrow(RectTransform parent, float x, float y)
    {
        var rect = Rect("Arrow", parent);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        // The anchor is the parent's top left, with the centre pivot 7 units in, so x and y give
        // the arrow's top-left corner.
        rect.anchoredPosition = new Vector2(x + 7f, -(y + 7f));
        rect.sizeDelta = new Vector2(14f, 14f);
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = TriangleSprite();
        image.color = Gold;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>Points the arrow down when its list is open, and to the side when folded.</summary>
    private static void SetArrow(Image arrow, bool open)
    {
        // Unrotated, the triangle points down. A 90° turn about z, counter-clockwise, points it
        // right.
        arrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, open ? 0f : 90f);
    }

    private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        var along = b - a;
        // Projects p onto the segment, clamps to its ends, and returns the distance to that
        // nearest point.
        var t = Mathf.Clamp01(Vector2.Dot(p - a, along) / along.sqrMagnitude);
        return Vector2.Distance(p, a + along * t);
    }

    private void Tooltip(GameObject target, string topic, string text)
    {
        // Without the game's tooltip prefab, no tooltips are added anywhere.
        if (_tooltipPrefab == null || target == null) return;

        var tip = AddTip(target);
        tip.m_tooltipPrefab = _tooltipPrefab;
        tip.Set(topic, text, null, default);
    }

    private UITooltip AddTip(GameObject target)
    {
        var tip = target.AddComponent<UITooltip>();
        // New tooltips start enabled only while the window is shown, and Show switches them later.
        // This matters for rows that Prewarm builds while hidden.
        tip.enabled = IsOpen;
        _tips.Add(tip);
        return tip;
    }

    private void AddMask(GameObject target)
    {
        var mask = target.AddComponent<RectMask2D>();
        _masks.Add(mask);
        // A mask made while the window is hidden is removed from the clipping registry at once.
        // Show registers it again when the window opens.
        if (!IsOpen) ClipperRegistry.Unregister(mask);
    }

    private static RectTransform Rect(string name, Transform parent)
    {
        var item = new GameObject(name, typeof(RectTransform));
        item.transform.SetParent(parent, false);
        return (RectTransform) item.transform;
    }

    /// <summary>Places the rect from its parent's top left corner, with y counted downwards.</summary>
    private static void Place(RectTransform rect, float x, float y, float width, float height)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        // With anchor and pivot at the top left, a positive y is turned into a downward offset.
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }

    private static void Stretch(RectTransform rect, float left)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Fills the parent, except for an inset of left on the left side.
        rect.offsetMin = new Vector2(left, 0f);
        rect.offsetMax = Vector2.zero;
    }

    private TextMeshProUGUI Text(Transform parent, string text, float size, Color color, TextAlignmentOptions align)
    {
        var label = Rect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
        if (_font != null) label.font = _font;
        if (_fontMaterial != null) label.fontSharedMaterial = _fontMaterial;
        label.fontSize = size;
        label.color = color;
        label.alignment = align;
        // Labels never wrap and cut off with an ellipsis. They ignore raycasts unless a caller
        // turns them on, as for buttons.
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.raycastTarget = false;
        label.richText = true;
        label.text = text;
        return label;
    }

    private static Image Icon(RectTransform parent, Sprite sprite, float x, float y, float size)
    {
        var rect = Rect("Icon", parent);
        Place(rect, x, y, size, size);
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        // A missing sprite leaves a transparent image. The icon still catches the mouse, so its
        // tooltip works.
        image.color = sprite != null ? Color.white : new Color(0f, 0f, 0f, 0f);
        image.raycastTarget = true;
        return image;
    }

    /// <summary>Takes over the look of one of the game's images, or the fallback colour.</summary>
    private static void CopyLook(Image from, Image to, Color fallback)
    {
        // The look is copied only when the game's image and its sprite exist. Otherwise the
        // fallback colour alone is used.
        if (from == null || from.sprite == null)
        {
            to.color = fallback;
            return;
        }

        to.sprite = from.sprite;
        to.type = from.type;
        to.material = from.material;
        to.color = from.color;
        to.pixelsPerUnitMultiplier = from.pixelsPerUnitMultiplier;
    }

    /// <summary>
    /// Cached widgets of one row. Shown holds the key UpdateRow last wrote. Cells is indexed by
    /// column, with slot 0 unused because the name lives in Name.
    /// </summary>
    private sealed class RowView
    {
        public RectTransform Rect;
        public Image Background;
        public CanvasGroup Group;
        public TextMeshProUGUI Name;
        public LazyTooltip Tooltip;
        public string Shown;
        public readonly TextMeshProUGUI[] Cells = new TextMeshProUGUI[ColTitle.Length];
    }

    /// <summary>
    /// Widgets of one group header slot, which PlaceGroupHeader retitles and recolours.
    /// </summary>
    private sealed class GroupView
    {
        public RectTransform Rect;
        public TextMeshProUGUI Text;
        public Image Line;
    }
}
