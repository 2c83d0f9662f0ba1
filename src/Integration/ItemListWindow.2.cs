/*
 * Builds a modal item picker on the game's overlay canvas. It lists the item prototypes from
 * LDB.items in a scroll view, grouped by type, filters them by name, and reports the chosen IDs
 * through a callback. Open first calls Close to reset the shared static state, then seeds Selected
 * and builds the widgets; BuildCategories creates every header and row once. After that,
 * ApplyFilter only shows, hides and repositions them. Checkbox changes go through OnToggle, while
 * Apply and UseId copy the selection, close the window and then invoke the callback. An
 * ItemListWatcher on the modal closes it once the page that opened it goes inactive or is
 * destroyed.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DSP_Mod_Settings.Integration
{
    // Picker for item-ID options.
    //
    // Design notes:
    // * A selector window is single-instance: opening a new one closes the
    //   previous. All UI is built through UiFactory.
    internal static class ItemListWindow
    {
        /// <summary>
        /// Geometry is in canvas units. PanelWidth also places the X, Apply and Cancel buttons, and
        /// RowHeight and HeaderHeight are the steps ApplyFilter adds to its vertical cursor.
        /// </summary>
        private const float PanelWidth = 760f;
        private const float PanelHeight = 600f;
        private const float RowHeight = 44f;
        private const float HeaderHeight = 28f;
        private const float IconSize = 32f;

        // Bucket order for the categorized list. The uncategorized bucket
        // lands last.
        private static readonly EItemType[] CategoryOrder =
        {
            EItemType.Resource, EItemType.Material, EItemType.Component,
            EItemType.Product, EItemType.Logistics, EItemType.Production,
            EItemType.Decoration, EItemType.Turret, EItemType.Defense,
            EItemType.DarkFog, EItemType.Matrix, EItemType.Unknown,
        };

        /// <summary>
        /// _root is the modal GameObject that Close destroys. _content is the scroll content that
        /// every header, row and the empty-state row are parented to.
        /// </summary>
        private static GameObject _root;
        private static RectTransform _content;
        private static RectTransform _emptyRow;
        private static Text _emptyText;

        private static bool _multiSelect;
        private static UnityAction<int[]> _onPicked;

        /// <summary>
        /// Holds the built categories in CategoryOrder order, each with its header and rows.
        /// ApplyFilter walks it to lay out the list.
        /// </summary>
        private static readonly List<CategoryView> Categories = new List<CategoryView>();
        /// <summary>
        /// Chosen item IDs. Apply turns this set into the result, and both Open and UseId only add
        /// positive IDs.
        /// </summary>
        private static readonly HashSet<int> Selected = new HashSet<int>();
        /// <summary>
        /// Toggles and ToggleIds are parallel lists: entry i of each belongs to the same row, and
        /// OnToggle relies on that pairing to find the other checkboxes.
        /// </summary>
        private static readonly List<Toggle> Toggles = new List<Toggle>();
        private static readonly List<int> ToggleIds = new List<int>();
        private static InputField _idField;
        private static string _filter = string.Empty;
        /// <summary>
        /// Set while OnToggle unchecks the other checkboxes. Their onValueChanged callbacks then
        /// return at once instead of re-entering OnToggle and clearing Selected again.
        /// </summary>
        private static bool _syncing;
        private static bool _quitting;

        /// <summary>
        /// Once the application is quitting, Close stops destroying the modal and only drops
        /// references.
        /// </summary>
        static ItemListWindow()
        {
            // Skip destroying UI during Unity teardown.
            Application.quitting += delegate { _quitting = true; };
        }

        // Opens the selector: full-screen blocking overlay with a 760x600
        // centered panel, over whatever page invoked it. Single-instance.
        public static void Open(Transform owner, bool multiSelect,
            int[] selectedIds, UnityAction<int[]> onPicked)
        {
            // Closing first destroys any previous selector and empties the shared collections, so
            // Selected is seeded from a clean state.
            Close();

            // Host on the overlay canvas so the blocking dimmer covers the
            // whole game UI, not just the page behind us.
            Canvas canvas = UIRoot.instance != null ? UIRoot.instance.overlayCanvas : null;
            // Falls back to the owner's root transform when the overlay canvas is not available.
            Transform overlayHost = canvas != null
                ? canvas.transform
                : (owner != null ? owner.root : null);
            // With no host nothing is built. The state was already reset by Close.
            if (overlayHost == null)
            {
                return;
            }

            _multiSelect = multiSelect;
            _onPicked = onPicked;
            _filter = string.Empty;

            // Non-positive IDs are dropped; for example, {0, 5, -1} seeds only 5.
            if (selectedIds != null)
            {
                for (int i = 0; i < selectedIds.Length; i++)
                {
                    if (selectedIds[i] > 0)
                    {
                        Selected.Add(selectedIds[i]);
                    }
                }
            }

            RectTransform hostRect = overlayHost as RectTransform;
            // If the host size cannot be read or is 10 units or less, a 1920x1080 area is assumed.
            float screenW = hostRect != null && hostRect.rect.width > 10f ? hostRect.rect.width : 1920f;
            float screenH = hostRect != null && hostRect.rect.height > 10f ? hostRect.rect.height : 1080f;

            // Full-screen dimmer, clicks swallowed so pages behind stay inert.
            RectTransform modal = UiFactory.Panel(overlayHost,
                "modsettings-item-list", 0f, 0f, screenW, screenH, true);
            if (modal == null)
            {
                return;
            }
            Image dim = modal.GetComponent<Image>();
            if (dim != null)
            {
                dim.color = new Color(0f, 0f, 0f, 0.65f);
                dim.raycastTarget = true;
            }
            // A click on the dimmed area outside the panel closes the selector. Close clears
            // _onPicked, so nothing is reported.
            Button dimButton = modal.gameObject.AddComponent<Button>();
            dimButton.targetGraphic = dim;
            dimButton.transition = Selectable.Transition.None;
            dimButton.onClick.AddListener(Close);

            // Centers the panel; on 1920x1080, panelX = (1920 - 760) / 2 = 580 and panelY = (1080
            // - 600) / 2 = 240.
            float panelX = (screenW - PanelWidth) * 0.5f;
            float panelY = (screenH - PanelHeight) * 0.5f;
            RectTransform panel = UiFactory.Panel(modal, "panel",
                panelX, panelY, PanelWidth, PanelHeight, true);
            Image panelImage = panel.GetComponent<Image>();
            if (panelImage != null)
            {
                panelImage.color = new Color(0.05f, 0.07f, 0.09f, 0.98f);
                panelImage.raycastTarget = true;
            }
            // The panel takes its own clicks, so a click on it does not go up to the dimmer's
            // button and close the selector.
            panel.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;

            UiFactory.Label(panel, multiSelect ? "Select items" : "Select an item",
                16f, 10f, 500f, fontSize: 20, bold: true, color: UiFactory.TextColor);
            UiFactory.Button(panel, "X", PanelWidth - 44f, 8f, HeaderHeight, HeaderHeight,
                Close);

            UiFactory.Label(panel, "Search", 16f, 44f, 56f, fontSize: 16,
                color: UiFactory.MutedColor);
            InputField searchField = UiFactory.TextField(panel, "search", 76f, 40f,
                380f, HeaderHeight, string.Empty);
            // Clear empties the search box and lays the full list out again right away.
            UiFactory.Button(panel, "Clear", 470f, 40f, 70f, HeaderHeight,
                delegate
                {
                    searchField.text = string.Empty;
                    ApplyFilter(string.Empty);
                });
            searchField.onValueChanged.AddListener(delegate(string text)
            {
                ApplyFilter(text);
            });

            // Scroll region: 728 wide, rows anchored at x=0 inside it.
            UiFactory.ScrollView(panel, "list", 16f, 80f, 728f, 438f, out _content);
            // The empty-state row lives inside the scroll content. ApplyFilter places it after the
            // last visible row and shows it only when nothing matches.
            _emptyRow = UiFactory.Panel(_content, "empty", 0f, 0f, 728f, 24f, false);
            _emptyText = UiFactory.Label(_emptyRow, string.Empty, 8f, 0f, 712f, 16,
                color: UiFactory.MutedColor);

            // Must run after ScrollView has set _content, because every header and row is created
            // under it.
            BuildCategories();

            // Footer: raw ID entry + Apply/Cancel.
            string initialId = !multiSelect && selectedIds != null && selectedIds.Length > 0
                ? selectedIds[0].ToString(CultureInfo.InvariantCulture)
                : string.Empty;
            UiFactory.Label(panel, "ID", 16f, 544f, HeaderHeight,
                fontSize: 16, color: UiFactory.MutedColor);
            InputField idField = UiFactory.TextField(panel, "id", 48f, 540f, 120f,
                HeaderHeight, initialId);
            _idField = idField;
            UiFactory.Button(panel, "Use ID", 180f, 540f, 90f, HeaderHeight,
                delegate { UseId(idField); });
            UiFactory.Button(panel, "Apply", PanelWidth - 200f, 540f, 88f,
                HeaderHeight, Apply);
            UiFactory.Button(panel, "Cancel", PanelWidth - 104f, 540f, 88f,
                HeaderHeight, Close);

            // FindOwnerPage can return null; in that case the watcher never closes the selector.
            ItemListWatcher watcher = modal.gameObject.AddComponent<ItemListWatcher>();
            watcher.SetOwner(FindOwnerPage(owner));
            // Until this first pass, all headers and rows sit at the content origin; this call
            // stacks them and sizes the content.
            ApplyFilter(string.Empty);
            // Recorded only after the whole modal is built, because Close destroys the modal
            // through _root.
            _root = modal.gameObject;
        }

        /// <summary>
        /// Destroys the modal unless the app is quitting and resets the shared state. Closing
        /// through the dimmer, X or Cancel never invokes the callback. Calling it twice is
        /// harmless.
        /// </summary>
        public static void Close()
        {
            if (!_quitting && _root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }
            _root = null;
            _content = null;
            _emptyRow = null;
            _emptyText = null;
            _onPicked = null;
            Categories.Clear();
            Selected.Clear();
            Toggles.Clear();
            ToggleIds.Clear();
            _idField = null;
            _filter = string.Empty;
            _syncing = false;
        }

        /// <summary>
        /// Marks quitting first so Close only releases references and does not destroy UI objects.
        /// </summary>
        internal static void Shutdown()
        {
            _quitting = true;
            Close();
            DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] shutdown: item selector released");
        }

        // --- build -------------------------------------------------------

        private static void BuildCategories()
        {
            // Clears the lists so a rebuild does not keep toggles or views from an earlier build.
            Categories.Clear();
            Toggles.Clear();
            ToggleIds.Clear();

            var buckets = new Dictionary<EItemType, List<ItemProto>>();
            try
            {
                // A failure while reading the item table is logged, and whatever items were
                // bucketed before the failure are still shown.
                ItemProto[] items = LDB.items != null ? LDB.items.dataArray : null;
                if (items != null)
                {
                    for (int i = 0; i < items.Length; i++)
                    {
                        ItemProto proto = items[i];
                        // Skips null entries, non-positive IDs and items without a name, so every
                        // listed row has a usable ID and label.
                        if (proto == null || proto.ID <= 0 || string.IsNullOrEmpty(proto.name))
                        {
                            continue;
                        }
                        List<ItemProto> bucket;
                        if (!buckets.TryGetValue(proto.Type, out bucket))
                        {
                            bucket = new List<ItemProto>();
                            buckets[proto.Type] = bucket;
                        }
                        bucket.Add(proto);
                    }
                }
            }
            catch (System.Exception ex)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning(
                    "[ModSettings] item list: could not read LDB.items: " + ex.Message);
            }

            // Only types listed in CategoryOrder become categories; items of any other type are
            // left out of the list.
            for (int c = 0; c < CategoryOrder.Length; c++)
            {
                List<ItemProto> bucket;
                if (!buckets.TryGetValue(CategoryOrder[c], out bucket) || bucket.Count == 0)
                {
                    continue;
                }
                // Sorts each bucket by name, ignoring case, through CompareItems.
                bucket.Sort(CompareItems);

                var view = new CategoryView();
                view.Title = CategoryName(CategoryOrder[c]);
                Categories.Add(view);

                // Headers are created at the origin; ApplyFilter gives them their real position.
                RectTransform header = UiFactory.Panel(_content, "category", 0f, 0f,
                    728f, HeaderHeight, false);
                UiFactory.Label(header, view.Title, 8f, 0f, 712f, fontSize: 18,
                    bold: true, color: UiFactory.TextColor);
                view.Header = header;

                for (int i = 0; i < bucket.Count; i++)
                {
                    view.Rows.Add(BuildRow(bucket[i]));
                }
            }
        }

        /// <summary>
        /// Creates one row with an icon, a "name  (ID)" label and a checkbox. The checkbox is
        /// registered in Toggles and ToggleIds at the same index.
        /// </summary>
        private static RowView BuildRow(ItemProto proto)
        {
            var row = new RowView();
            row.Proto = proto;
            RectTransform rect = UiFactory.Panel(_content, "row", 0f, 0f, 728f, RowHeight, false);
            row.Rect = rect;

            // Clickable region covers the row and flips the checkbox.
            // Declared first so the checkbox renders on top of it.
            Toggle toggle = null; // referenced by the lambda below, assigned after
            // The 40-unit-high hit area inside the 44-unit row flips the checkbox. That fires its
            // onValueChanged and so goes through OnToggle like a direct click.
            UiFactory.InvisibleButton(rect, "hit", 0f, 0f, 728f, 40f,
                delegate
                {
                    if (toggle != null)
                    {
                        toggle.isOn = !toggle.isOn;
                    }
                });

            UiFactory.Icon(rect, "icon", 8f, 6f, IconSize, proto.iconSprite);
            UiFactory.Label(rect, proto.name + "  (" + proto.ID + ")", 48f, 10f, 610f,
                fontSize: 16, color: UiFactory.TextColor);

            // The checkbox starts checked if the item was among the IDs passed to Open.
            bool on = Selected.Contains(proto.ID);
            toggle = UiFactory.CheckBox(rect, 676f, 2f, on, null);
            if (toggle != null)
            {
                // Copies the ID into a local so the listener closure keeps this row's ID.
                int id = proto.ID;
                toggle.onValueChanged.AddListener(delegate(bool value) { OnToggle(id, value); });
                Toggles.Add(toggle);
                ToggleIds.Add(id);
            }
            return row;
        }

        // --- behavior ----------------------------------------------------

        // Case-insensitive filter: categories with no matching rows are
        // hidden entirely, and an empty state line covers zero matches.
        private static void ApplyFilter(string text)
        {
            // Does nothing before Open has built the scroll content, or after Close.
            if (_content == null)
            {
                return;
            }
            _filter = text ?? string.Empty;
            string term = _filter.Trim();

            // Worked layout: the cursor starts at 4. The first matching category puts its header
            // at -4 (cursor becomes 32), its first row at -32 (cursor 76) and its second row at
            // -76 (cursor 120).
            float cursor = 4f;
            int visibleRows = 0;
            for (int c = 0; c < Categories.Count; c++)
            {
                CategoryView view = Categories[c];
                bool headerShown = false;
                for (int i = 0; i < view.Rows.Count; i++)
                {
                    RowView row = view.Rows[i];
                    // A blank term matches every row. Matching is a case-insensitive substring
                    // test on the trimmed term, so " iron " finds any name containing "iron".
                    bool match = term.Length == 0
                        || row.Proto.name.IndexOf(term, System.StringComparison.OrdinalIgnoreCase) >= 0;
                    row.Rect.gameObject.SetActive(match);
                    if (!match)
                    {
                        continue;
                    }
                    if (!headerShown)
                    {
                        view.Header.gameObject.SetActive(true);
                        view.Header.anchoredPosition = new Vector2(0f, -cursor);
                        cursor += HeaderHeight;
                        headerShown = true;
                    }
                    row.Rect.anchoredPosition = new Vector2(0f, -cursor);
                    cursor += RowHeight;
                    visibleRows++;
                }
                // A category with no matching rows keeps its header hidden and takes no vertical
                // space.
                if (!headerShown)
                {
                    view.Header.gameObject.SetActive(false);
                }
            }

            if (_emptyRow != null)
            {
                bool empty = visibleRows == 0;
                _emptyRow.gameObject.SetActive(empty);
                if (empty)
                {
                    _emptyRow.anchoredPosition = new Vector2(0f, -cursor);
                    // Tells an empty item table apart from a search that matched nothing.
                    _emptyText.text = Categories.Count == 0
                        ? "Item list unavailable. Type an ID below."
                        : "No item matches this search.";
                    cursor += 30f;
                }
            }

            // Content height is the cursor plus 8, but never less than 438, the scroll view's
            // height.
            _content.sizeDelta = new Vector2(0f, Mathf.Max(cursor + 8f, 438f));
        }

        private static void OnToggle(int id, bool on)
        {
            if (_syncing)
            {
                return;
            }
            // Multi-select simply mirrors each checkbox into Selected.
            if (_multiSelect)
            {
                if (on)
                {
                    Selected.Add(id);
                }
                else
                {
                    Selected.Remove(id);
                }
                return;
            }
            // Single-select: turning one on turns the others off; the ID
            // field mirrors the choice so Apply reports exactly one id.
            Selected.Clear();
            if (on)
            {
                Selected.Add(id);
                if (_idField != null)
                {
                    _idField.text = id.ToString(CultureInfo.InvariantCulture);
                }
            }
            else if (_idField != null)
            {
                _idField.text = string.Empty;
            }
            // Unchecking the others fires their listeners. The _syncing flag makes those calls
            // return, so Selected keeps only this ID.
            _syncing = true;
            for (int i = 0; i < Toggles.Count; i++)
            {
                Toggle toggle = Toggles[i];
                if (toggle != null && ToggleIds[i] != id && toggle.isOn)
                {
                    toggle.isOn = false;
                }
            }
            _syncing = false;
        }

        /// <summary>
        /// Captures the callback and builds the result array before Close, because Close nulls
        /// _onPicked and clears Selected.
        /// </summary>
        private static void Apply()
        {
            var ids = new List<int>(Selected);
            ids.Sort();
            // Single-select keeps only the lowest valid id (normally exactly
            // one, set by the toggles or Use ID).
            if (!_multiSelect && ids.Count > 1)
            {
                // For example, a selection of {12, 7} sorts to {7, 12} and is cut to {7}.
                ids.RemoveRange(1, ids.Count - 1);
            }
            UnityAction<int[]> callback = _onPicked;
            int[] result = ids.ToArray();
            Close();
            if (callback != null)
            {
                callback(result);
            }
        }

        // Raw ID entry: parse what is typed; only positive ids are selected.
        private static void UseId(InputField field)
        {
            int id;
            if (field == null || !int.TryParse(field.text, out id))
            {
                return;
            }
            if (!_multiSelect)
            {
                Selected.Clear();
                if (id > 0)
                {
                    Selected.Add(id);
                }
            }
            else if (id > 0)
            {
                Selected.Add(id);
            }

            // Applies and closes, like the Apply button.
            Apply();
        }

        /// <summary>
        /// Walks up from the owner itself to the first transform whose name starts with "content-".
        /// Failing that, it uses the enclosing UIOptionWindow, searching inactive objects too, and
        /// returns null if neither is found.
        /// </summary>
        private static Transform FindOwnerPage(Transform owner)
        {
            Transform t = owner;
            while (t != null && !t.name.StartsWith("content-", System.StringComparison.Ordinal))
            {
                t = t.parent;
            }
            if (t == null && owner != null)
            {
                UIOptionWindow window = owner.GetComponentInParent<UIOptionWindow>(true);
                if (window != null)
                {
                    t = window.transform;
                }
            }
            return t;
        }

        private static string CategoryName(EItemType type)
        {
            // Unknown is shown as "Other"; every other type shows its enum name.
            return type == EItemType.Unknown ? "Other" : type.ToString();
        }

        private static int CompareItems(ItemProto a, ItemProto b)
        {
            return string.Compare(a.name, b.name, System.StringComparison.OrdinalIgnoreCase);
        }

        private sealed class RowView
        {
            public ItemProto Proto;
            public RectTransform Rect;
        }

        private sealed class CategoryView
        {
            public string Title;
            public RectTransform Header;
            public readonly List<RowView> Rows = new List<RowView>();
        }
    }

    // Watches the page the selector was opened from and closes the single
    // active selector when that page — or the window — goes inactive or is
    // destroyed.
    internal sealed class ItemListWatcher : MonoBehaviour
    {
        public Transform Owner;

        /// <summary>
        /// Records whether an owner was given at all, so that a destroyed owner is told apart from
        /// never having one.
        /// </summary>
        private bool _hasOwner;

        public void SetOwner(Transform owner)
        {
            Owner = owner;
            _hasOwner = owner != null;
        }

        /// <summary>
        /// Checks every frame. When the owner is destroyed or inactive in the hierarchy, Close
        /// destroys the modal, and this watcher with it.
        /// </summary>
        private void Update()
        {
            if (_hasOwner && (Owner == null || !Owner.gameObject.activeInHierarchy))
            {
                ItemListWindow.Close();
            }
        }
    }
}
