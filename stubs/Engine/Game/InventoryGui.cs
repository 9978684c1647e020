// Stand-in for the game's InventoryGui (the inventory, container and crafting window): only the members
// the plug-in uses, doing the plain state change. Awake builds the window's parts as plain UI objects
// (each field left unset gets one), so the window works without the game's prefab.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Drives a crafting window built from plain UI objects, unlike the game's, which takes its parts
/// from a prefab and opens and closes through an animator. Awake registers the single instance,
/// lets Build fill each unset part, wires the tab, craft and variant handlers, and hides the root
/// object. Show and the tab buttons call UpdateCraftingPanel, which rebuilds m_availableRecipes
/// with one button row per entry and keeps m_selectedRecipe on the same recipe and item while it is
/// still listed. While shown, Update calls UpdateRecipe each frame, so a craft that OnCraftPressed
/// starts by setting the timer to zero completes in DoCrafting once the timer reaches
/// m_craftDuration; Hide resets the timer and so cancels a pending craft. Shift is read both when
/// drawing the batch requirements and when a craft starts, and DoCrafting uses the flag stored at
/// the start.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = data;
            InterfaceElement = element;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    // the window
    public RectTransform m_crafting;
    public int m_hiddenFrames;
    public int m_shownFrames;

    // inventories
    public InventoryGrid m_playerGrid;
    private InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public TMP_Text m_containerName;
    public Button m_stackAllButton;
    public Button m_takeAllButton;

    // recipe list
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public RectTransform m_recipeListRoot;
    public Scrollbar m_recipeListScroll;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 30f;
    public float m_recipeListBaseSize = 300f;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;

    // selected recipe
    public Image m_recipeIcon;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_itemCraftType;
    public Image m_minStationLevelIcon;
    public TMP_Text m_minStationLevelText;
    public Color m_minStationLevelBasecolor = Color.white;
    public GameObject[] m_recipeRequirementList;
    public Button m_craftButton;
    public RectTransform m_craftProgressPanel;
    public VariantDialog m_variantDialog;

    // crafting
    public float m_craftDuration = 2f;
    public float m_craftTimer = -1f;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 5;
    public float m_craftBonusChance;
    public int m_craftBonusAmount = 1;
    public EffectList m_craftItemDoneEffects = new EffectList();

    private GameObject m_root;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        Build();
        m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_variantDialog.m_selected = OnVariantSelected;
        m_tabCraft.interactable = false; // the craft tab is the one looked at
        m_root.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    private bool InCraftTab() => !m_tabCraft.interactable;

    // ---- open and close -------------------------------------------------------------------------

    // Opens the window, with a container's inventory beside the player's when one is given.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container)
    {
        var player = Player.m_localPlayer;
        m_visible = true;
        m_shownFrames = 0;
        m_hiddenFrames = 0;
        m_root.SetActive(true);
        m_currentContainer = container;
        m_playerGrid.Set(player != null ? player.GetInventory() : null);
        m_containerGrid.Set(container != null ? container.GetInventory() : null);
        m_containerGrid.gameObject.SetActive(container != null);
        m_containerName.text = container != null ? Localization.instance.Localize(container.m_name) : "";
        UpdateCraftingPanel(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        m_shownFrames = 0;
        m_hiddenFrames = 0;
        // Hiding here only deactivates the root object, whereas the game's window hides through
        // its animator, so this stub plays no closing animation.
        m_root.SetActive(false);
        m_currentContainer = null;
        m_craftTimer = -1f;
        m_craftRecipe = null;
        m_variantDialog.gameObject.SetActive(false);
    }

    // Counts the frames shown or hidden; while shown, the inventory key, Use and Escape close the
    // window and the selected recipe is kept up to date; while hidden, the inventory key opens it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (!m_visible)
        {
            m_hiddenFrames++;
            if (player != null && ZInput.GetButtonDown("Inventory")) Show(null);
            return;
        }
        m_shownFrames++;
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("Use") || ZInput.GetKeyDown(KeyCode.Escape, true))
        {
            ZInput.ResetButtonStatus("Inventory");
            ZInput.ResetButtonStatus("Use");
            Hide();
            return;
        }
        if (player != null) UpdateRecipe(player, Time.deltaTime);
    }

    // ---- recipe list ----------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel(false);
    }

    // The recipes the player knows and can make here; the upgrade tab only at a station.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView = false)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var station = player.GetCurrentCraftingStation();
        m_tabUpgrade.gameObject.SetActive(station != null);
        if (station == null && !InCraftTab())
        {
            m_tabCraft.interactable = false;
            m_tabUpgrade.interactable = true;
        }
        var recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        UpdateRecipeList(recipes);

        // the selection stays on the same recipe and item when still listed, else the first
        int keep = m_availableRecipes.FindIndex(p => p.Recipe == m_selectedRecipe.Recipe && p.ItemData == m_selectedRecipe.ItemData);
        if (keep < 0 && m_availableRecipes.Count > 0) keep = 0;
        m_selectedRecipe = keep >= 0 ? m_availableRecipes[keep] : default;
        UpdateRecipe(player, 0f);
    }

    // Craft tab: one entry per recipe; upgrade tab: one per carried item of it below its top quality.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        var player = Player.m_localPlayer;
        foreach (var pair in m_availableRecipes)
            if (pair.InterfaceElement != null) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        foreach (var recipe in recipes)
        {
            if (InCraftTab())
            {
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
                continue;
            }
            var shared = recipe.m_item.m_itemData.m_shared;
            foreach (var item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_name == shared.m_name && item.m_quality < shared.m_maxQuality)
                    AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1));
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
    }

    // One row in the list (a button with an icon and a name); clicking it selects the recipe.
    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        int index = m_availableRecipes.Count;
        var element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        element.SetActive(true);
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -index * m_recipeListSpace);
        var data = item ?? recipe.m_item.m_itemData;
        element.transform.Find("icon").GetComponent<Image>().sprite = data.GetIcon();
        var name = element.transform.Find("name").GetComponent<TMP_Text>();
        name.text = Localization.instance.Localize(data.m_shared.m_name)
            + (item != null ? " +" + (item.m_quality + 1) : recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
        name.color = canCraft ? Color.white : new Color(0.5f, 0.5f, 0.5f);
        element.GetComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(element));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    private void OnSelectedRecipe(GameObject element)
    {
        int index = m_availableRecipes.FindIndex(p => p.InterfaceElement == element);
        if (index < 0) return;
        m_selectedRecipe = m_availableRecipes[index];
        var player = Player.m_localPlayer;
        if (player != null) UpdateRecipe(player, 0f);
    }

    // ---- selected recipe and crafting -----------------------------------------------------------

    // Runs the craft timer (the craft happens when it reaches the craft duration) and shows the
    // selected recipe: its name, station level, requirements (times the batch while Shift is held)
    // and whether Craft can be pressed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer >= 0f)
        {
            m_craftTimer += dt;
            if (m_craftTimer >= m_craftDuration)
            {
                m_craftTimer = -1f;
                DoCrafting(player);
                m_craftRecipe = null;
                m_craftUpgradeItem = null;
            }
        }
        m_craftProgressPanel.gameObject.SetActive(m_craftTimer >= 0f);

        var recipe = m_selectedRecipe.Recipe;
        if (recipe == null)
        {
            m_recipeName.text = "";
            m_recipeIcon.sprite = null;
            m_recipeDecription.enabled = false;
            m_itemCraftType.gameObject.SetActive(false);
            m_minStationLevelIcon.gameObject.SetActive(false);
            SetupRequirementList(1, player, true, 1);
            m_craftButton.interactable = false;
            return;
        }
        var item = m_selectedRecipe.ItemData;
        int quality = item != null ? item.m_quality + 1 : 1;
        bool shift = ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);
        int amount = item == null && shift && m_craftTimer < 0f ? m_multiCraftAmount : 1;

        var data = item ?? recipe.m_item.m_itemData;
        m_recipeIcon.sprite = data.GetIcon();
        m_recipeName.text = Localization.instance.Localize(data.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
        m_recipeDecription.enabled = true;
        m_recipeDecription.text = Localization.instance.Localize(data.m_shared.m_description);
        m_itemCraftType.gameObject.SetActive(item != null);
        m_itemCraftType.text = item != null ? "$inventory_upgrade" : "";

        var required = recipe.GetRequiredStation(quality);
        var station = player.GetCurrentCraftingStation();
        m_minStationLevelIcon.gameObject.SetActive(required != null);
        int level = recipe.GetRequiredStationLevel(quality);
        m_minStationLevelText.text = level.ToString();
        m_minStationLevelText.color = required != null && (station == null || station.GetLevel() < level) ? Color.red : m_minStationLevelBasecolor;

        SetupRequirementList(quality, player, true, amount);
        m_craftButton.GetComponentInChildren<TMP_Text>().text = Localization.instance.Localize(item != null ? "$inventory_upgradebutton" : "$inventory_craftbutton");
        m_craftButton.interactable = m_craftTimer < 0f && player.HaveRequirements(recipe, false, quality, amount);
    }

    // Fills the requirement rows from the selected recipe; rows left over are hidden.
    public void SetupRequirementList(int quality, Player player, bool allowedQuality, int num)
    {
        int row = 0;
        var recipe = m_selectedRecipe.Recipe;
        if (recipe != null)
            foreach (var req in recipe.m_resources)
                if (row < m_recipeRequirementList.Length && SetupRequirement(m_recipeRequirementList[row].transform, req, player, true, quality, num))
                    row++;
        for (; row < m_recipeRequirementList.Length; row++) HideRequirement(m_recipeRequirementList[row].transform);
    }

    // One requirement row: icon, name and amount (red when the bag holds too few). False for a
    // requirement with nothing to show.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        int amount = req?.m_resItem == null ? 0 : craft ? req.GetAmount(quality) * craftMultiplier : req.m_amount;
        if (amount <= 0)
        {
            elementRoot.gameObject.SetActive(false);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        var shared = req.m_resItem.m_itemData.m_shared;
        elementRoot.Find("res_icon").GetComponent<Image>().sprite = req.m_resItem.m_itemData.GetIcon();
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(shared.m_name);
        var text = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        text.text = amount.ToString();
        int have = player != null ? player.GetInventory().CountItems(shared.m_name) : 0;
        text.color = have < amount ? Color.red : Color.white;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideRequirement(Transform elementRoot)
    {
        elementRoot.gameObject.SetActive(false);
    }

    // Starts the craft of the selected recipe: Shift makes a batch of the multi-craft amount.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null || Player.m_localPlayer == null || m_craftTimer >= 0f) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_multiCrafting = m_craftUpgradeItem == null && (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true));
        m_craftTimer = 0f;
    }

    // Makes the craft: checks the requirements, puts the made items in the bag (or raises the upgraded
    // item's quality) and takes the materials.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe;
        if (recipe == null || player == null) return;
        var inventory = player.GetInventory();
        var upgrade = m_craftUpgradeItem;
        if (upgrade != null && !inventory.ContainsItem(upgrade)) return;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        int amount = upgrade == null && m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(recipe, false, quality, amount))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.GetMaxDurability();
        }
        else if (inventory.AddItem(recipe.m_item.gameObject.name, recipe.m_amount * amount, quality, m_craftVariant,
                     player.GetPlayerID(), player.GetPlayerName()) == null)
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        if (!player.NoCostCheat()) player.ConsumeResources(recipe.m_resources, quality, -1, amount);
        var station = player.GetCurrentCraftingStation();
        (station != null ? station.m_craftItemDoneEffects : m_craftItemDoneEffects).Create(player.transform.position, Quaternion.identity);
        UpdateCraftingPanel(false);
    }

    // The style the next craft gets, picked in the variant dialog.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnVariantSelected(int index)
    {
        m_craftVariant = index;
    }

    // ---- repair ---------------------------------------------------------------------------------

    // Whether the station the player stands at repairs this item: one of the station's name makes it,
    // at a level high enough for the item's quality.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanRepair(ItemDrop.ItemData item)
    {
        var station = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        if (station == null || item?.m_shared == null || !item.m_shared.m_useDurability || ObjectDB.instance == null) return false;
        var recipe = ObjectDB.instance.GetRecipe(item);
        var maker = recipe != null ? recipe.GetRequiredStation(item.m_quality) : null;
        return maker != null && maker.m_name == station.m_name && station.GetLevel() >= recipe.GetRequiredStationLevel(item.m_quality);
    }

    // Repairs the first worn item this station can repair.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RepairOneItem()
    {
        var player = Player.m_localPlayer;
        var station = player != null ? player.GetCurrentCraftingStation() : null;
        if (station == null) return;
        var worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        foreach (var item in worn)
        {
            if (!CanRepair(item)) continue;
            item.m_durability = item.GetMaxDurability();
            station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired " + item.m_shared.m_name));
            return;
        }
        player.Message(MessageHud.MessageType.Center, "$msg_doesnotneedrepair");
    }

    // ---- the window's parts ---------------------------------------------------------------------

    private void Build()
    {
        // Each part here is a bare RectTransform object with only the listed components and no
        // size, position or art, whereas the game's window takes its laid-out parts from its
        // prefab. A field that is already set before Awake runs, for example by a test, is kept
        // rather than replaced.
        m_root = Part(transform, "root");
        var inventory = Part(m_root.transform, "Player");
        if (m_playerGrid == null) m_playerGrid = Part(inventory.transform, "PlayerGrid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        var container = Part(m_root.transform, "Container");
        if (m_containerGrid == null) m_containerGrid = Part(container.transform, "ContainerGrid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        if (m_containerName == null) m_containerName = Text(container.transform, "container_name", "");
        if (m_takeAllButton == null) m_takeAllButton = TextButton(container.transform, "TakeAll", "$inventory_takeall");
        if (m_stackAllButton == null) m_stackAllButton = TextButton(container.transform, "StackAll", "$inventory_stackall");

        if (m_crafting == null) m_crafting = (RectTransform)Part(m_root.transform, "Crafting").transform;
        var tabs = Part(m_crafting, "Tabs");
        if (m_tabCraft == null) m_tabCraft = TextButton(tabs.transform, "TabCraft", "$inventory_craftbutton");
        if (m_tabUpgrade == null) m_tabUpgrade = TextButton(tabs.transform, "TabUpgrade", "$inventory_upgradebutton");
        var list = Part(m_crafting, "RecipeList");
        if (m_recipeListRoot == null) m_recipeListRoot = (RectTransform)Part(Part(list.transform, "Recipes").transform, "ListRoot").transform;
        if (m_recipeListScroll == null) m_recipeListScroll = Part(list.transform, "Scrollbar", typeof(Scrollbar)).GetComponent<Scrollbar>();
        if (m_recipeElementPrefab == null)
        {
            m_recipeElementPrefab = Part(transform, "RecipeElement", typeof(Image), typeof(Button));
            Part(m_recipeElementPrefab.transform, "icon", typeof(Image));
            Text(m_recipeElementPrefab.transform, "name", "");
            m_recipeElementPrefab.SetActive(false);
        }

        var decription = Part(m_crafting, "Decription");
        if (m_recipeIcon == null) m_recipeIcon = Part(decription.transform, "icon", typeof(Image)).GetComponent<Image>();
        if (m_recipeName == null) m_recipeName = Text(decription.transform, "name", "");
        if (m_recipeDecription == null) m_recipeDecription = Text(decription.transform, "Text", "");
        if (m_itemCraftType == null) m_itemCraftType = Text(decription.transform, "ItemCraftType", "");
        if (m_minStationLevelIcon == null) m_minStationLevelIcon = Part(decription.transform, "MinLevel", typeof(Image)).GetComponent<Image>();
        if (m_minStationLevelText == null) m_minStationLevelText = Text(m_minStationLevelIcon.transform, "Text", "");
        if (m_recipeRequirementList == null)
        {
            var requirements = Part(decription.transform, "Requirements");
            m_recipeRequirementList = new GameObject[4];
            for (int i = 0; i < m_recipeRequirementList.Length; i++) m_recipeRequirementList[i] = RequirementPart(requirements.transform, "res" + i);
        }
        if (m_craftButton == null)
        {
            m_craftButton = TextButton(decription.transform, "craftButton", "$inventory_craftbutton");
            m_craftButton.gameObject.AddComponent<UITooltip>();
        }
        if (m_craftProgressPanel == null)
        {
            m_craftProgressPanel = (RectTransform)Part(decription.transform, "CraftProgressPanel").transform;
            Text(m_craftProgressPanel, "Text", "$inventory_crafting");
        }
        if (m_variantDialog == null) m_variantDialog = Part(m_root.transform, "VariantDialog", typeof(VariantDialog)).GetComponent<VariantDialog>();
        m_variantDialog.gameObject.SetActive(false);
    }

    // A requirement row as the crafting window and the build panel show it.
    internal static GameObject RequirementPart(Transform parent, string name)
    {
        var row = Part(parent, name);
        Part(row.transform, "res_icon", typeof(Image));
        Text(row.transform, "res_name", "");
        Text(row.transform, "res_amount", "").fontSize = 20f;
        return row;
    }

    internal static GameObject Part(Transform parent, string name, params System.Type[] components)
    {
        var part = new GameObject(name, typeof(RectTransform));
        part.transform.SetParent(parent, false);
        foreach (var type in components) part.AddComponent(type);
        return part;
    }

    private static TMP_Text Text(Transform parent, string name, string text)
    {
        var label = Part(parent, name).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    private static Button TextButton(Transform parent, string name, string text)
    {
        var button = Part(parent, name, typeof(Image), typeof(Button));
        Text(button.transform, "Text", text);
        return button.GetComponent<Button>();
    }
}
