/*
 * Builds a modal picker over the overlay canvas that lists every named game item grouped by type,
 * lets the user tick one or several, and hands the sorted IDs back through a callback. Open first
 * tears down any earlier picker and seeds the shared selection set. It then builds every header
 * and row once, and ApplyFilter repositions the visible ones on each search change. Checkbox
 * changes go through OnToggle into the Selected set, and Apply and UseId both end in Close before
 * the saved callback runs. All state is static, so only one picker exists at a time, and an
 * ItemListWatcher on the backdrop closes it when its owning page goes inactive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DSP_Mod_Settings.Integration
{
    // Searchable item picker for the item-id rows of a settings page.
    internal static class ItemListWindow
    {
        /// <summary>
        /// Ties an item prototype to its row, so ApplyFilter can match the item's name and then
        /// move or hide the row.
        /// </summary>
        private sealed class RowView
        {
            public ItemProto Proto;
            public RectTransform Rect;
        }

        /// <summary>
        /// One item type's header and rows; ApplyFilter hides the header when none of its rows
        /// match the search.
        /// </summary>
        private sealed class CategoryView
        {
            public string Title;
            public RectTransform Header;
            public readonly List<RowView> Rows = new List<RowView>();
        }

        private const float PanelWidth = 760f;
        private const float PanelHeight = 600f;
        private const float RowHeight = 44f;
        private const float HeaderHeight = 28f;
        private const float IconSize = 32f;

        /// <summary>
        /// Display order of the categories; items whose type is absent from this array are grouped
        /// but never get a header or rows.
        /// </summary>
        private static readonly EItemType[] CategoryOrder =
        {
            EItemType.Resource,
            EItemType.Material,
            EItemType.Component,
            EItemType.Product,
            EItemType.Logistics,
            EItemType.Production,
            EItemType.Decoration,
            EItemType.Turret,
            EItemType.Defense,
            EItemType.DarkFog,
            EItemType.Matrix,
            EItemType.Unknown
        };

        private static GameObject _root;
        private static RectTransform _content;
        private static RectTransform _emptyRow;
        private static Text _emptyText;

        private static readonly List<CategoryView> Categories = new List<CategoryView>();
        private static readonly HashSet<int> Selected = new HashSet<int>();
        /// <summary>
        /// Toggles and ToggleIds are parallel lists, where index i of each describes the same row,
        /// so OnToggle can find the other checkboxes by item ID.
        /// </summary>
        private static readonly List<Toggle> Toggles = new List<Toggle>();
        private static readonly List<int> ToggleIds = new List<int>();
        private static InputField _idField;
        private static string _filter = string.Empty;
        private static bool _multiSelect;
        private static UnityAction<int[]> _onPicked;
        /// <summary>
        /// True while OnToggle unticks other checkboxes, so the onValueChanged callbacks this fires
        /// are ignored instead of clearing the selection again.
        /// </summary>
        private static bool _syncing;
        /// <summary>
        /// Once true, Close skips Destroy and only resets fields; it is set on application quit and
        /// by Shutdown.
        /// </summary>
        private static bool _quitting;

        static ItemListWindow()
        {
            // Registered once for the life of the class, so a picker still open at quit is
            // forgotten rather than destroyed.
            Application.quitting += () => { _quitting = true; };
        }

        public static void Open(Transform owner, bool multiSelect, int[] selectedIds, UnityAction<int[]> onPicked)
        {
            // Clears any leftover selection, rows and callback from an earlier picker before new
            // state is seeded.
            Close();
            Canvas overlay = UIRoot.instance != null ? UIRoot.instance.overlayCanvas : null;
            // Prefers the game's overlay canvas and falls back to the owner's root; with neither,
            // nothing opens and onPicked is never called.
            Transform parent = overlay != null ? overlay.transform : (owner != null ? owner.root : null);
            if (parent == null)
            {
                return;
            }

            _multiSelect = multiSelect;
            _onPicked = onPicked;
            _filter = string.Empty;
            if (selectedIds != null)
            {
                for (int i = 0; i < selectedIds.Length; i++)
                {
                    // IDs of zero or below are dropped, so an unset value preselects nothing;
                    // duplicates collapse in the set.
                    if (selectedIds[i] > 0)
                    {
                        Selected.Add(selectedIds[i]);
                    }
                }
            }

            RectTransform canvasRect = parent as RectTransform;
            // If the parent is not a RectTransform or its rect is 10 px or less, a 1920×1080
            // screen is assumed.
            float screenWidth = canvasRect != null && canvasRect.rect.width > 10f ? canvasRect.rect.width : 1920f;
            float screenHeight = canvasRect != null && canvasRect.rect.height > 10f ? canvasRect.rect.height : 1080f;

            RectTransform panel = UiFactory.Panel(
                parent,
                "modsettings-item-list",
                0f,
                0f,
                screenWidth,
                screenHeight,
                true);
            if (panel == null)
            {
                return;
            }

            Image scrim = panel.GetComponent<Image>();
            if (scrim != null)
            {
                scrim.color = new Color(0f, 0f, 0f, 0.65f);
                scrim.raycastTarget = true;
            }

            // The full-screen dark panel acts as a backdrop, and clicks reaching it outside the
            // body panel close the picker without applying.
            Button scrimButton = panel.gameObject.AddComponent<Button>();
            scrimButton.targetGraphic = scrim;
            scrimButton.transition = Selectable.Transition.None;
            scrimButton.onClick.AddListener(Close);

            // Centres the body; for 1920×1080 this gives px = (1920-760)/2 = 580 and py =
            // (1080-600)/2 = 240.
            float px = (screenWidth - PanelWidth) * 0.5f;
            float py = (screenHeight - PanelHeight) * 0.5f;
            RectTransform body = UiFactory.Panel(panel, "panel", px, py, PanelWidth, PanelHeight, true);
            Image bodyImg = body.GetComponent<Image>();
            if (bodyImg != null)
            {
                bodyImg.color = new Color(0.05f, 0.07f, 0.09f, 0.98f);
                bodyImg.raycastTarget = true;
            }
            // The body takes its own clicks, so a click on it does not go up to the backdrop's
            // button and close the picker.
            body.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;

            UiFactory.Label(body, multiSelect ? "Select items" : "Select an item", 16f, 10f, 500f, 20, true, UiFactory.TextColor);
            UiFactory.Button(body, "X", PanelWidth - HeaderHeight - 16f, 8f, HeaderHeight, HeaderHeight, Close, false);

            UiFactory.Label(body, "Search", 16f, RowHeight, 56f, 16, false, UiFactory.MutedColor);
            InputField searchField = UiFactory.TextField(
                body,
                "search",
                76f,
                40f,
                380f,
                HeaderHeight,
                string.Empty,
                null);
            UiFactory.Button(body, "Clear", 470f, 40f, 70f, HeaderHeight, () =>
            {
                searchField.text = string.Empty;
                ApplyFilter(string.Empty);
            }, false);
            // Each edit of the search text re-runs ApplyFilter over the rows that already exist;
            // no rows are rebuilt.
            searchField.onValueChanged.AddListener(text => ApplyFilter(text));

            UiFactory.ScrollView(body, "list", 16f, 80f, PanelWidth - 32f, 438f, out _content);

            // Created before the categories so it sits in the same content; ApplyFilter shows it
            // only when no row is visible.
            _emptyRow = UiFactory.Panel(_content, "empty", 0f, 0f, PanelWidth - 32f, 24f, false);
            _emptyText = UiFactory.Label(_emptyRow, string.Empty, 8f, 0f, PanelWidth - 48f, 16, false, UiFactory.MutedColor);

            // Needs _content from the ScrollView above, because the headers and rows are parented
            // to it.
            BuildCategories();

            // The ID box is prefilled only in single-select mode, with the first ID passed in.
            string idSeed = !multiSelect && selectedIds != null && selectedIds.Length > 0
                ? selectedIds[0].ToString(CultureInfo.InvariantCulture)
                : string.Empty;

            UiFactory.Label(body, "ID", 16f, 544f, 28f, 16, false, UiFactory.MutedColor);
            InputField idField = UiFactory.TextField(body, "id", 48f, 540f, 120f, HeaderHeight, idSeed, null);
            _idField = idField;
            UiFactory.Button(body, "Use ID", 180f, 540f, 90f, HeaderHeight, () =>
            {
                UseId(idField);
            }, false);

            UiFactory.Button(body, "Apply", 560f, 540f, 88f, HeaderHeight, Apply, false);
            UiFactory.Button(body, "Cancel", 656f, 540f, 88f, HeaderHeight, Close, false);

            ItemListWatcher watcher = panel.gameObject.AddComponent<ItemListWatcher>();
            // With no page found, the watcher gets null and never closes the picker on its own.
            watcher.SetOwner(FindOwnerPage(owner));

            // Rows are created at the origin, so without this first layout pass they would all
            // overlap at the top.
            ApplyFilter(string.Empty);

            // Close destroys this object, which removes every row, button and the watcher with it.
            _root = panel.gameObject;
        }

        /// <summary>
        /// Can run when nothing is open; it then only resets fields. It clears _onPicked without
        /// calling it, so Cancel, X, a backdrop click and loss of the owner page all report
        /// nothing.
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

        internal static void Shutdown()
        {
            // Set before Close so the window object is only forgotten, not destroyed.
            _quitting = true;
            Close();
        }

        /// <summary>
        /// Groups items by type and sorts each group by name, then creates a header followed by its
        /// rows in CategoryOrder order. If LDB.items cannot be read, a warning is logged and no
        /// categories exist, which ApplyFilter reports as the list being unavailable.
        /// </summary>
        private static void BuildCategories()
        {
            Categories.Clear();
            Toggles.Clear();
            ToggleIds.Clear();

            Dictionary<EItemType, List<ItemProto>> groups = new Dictionary<EItemType, List<ItemProto>>();
            try
            {
                ItemProto[] items = LDB.items != null ? LDB.items.dataArray : null;
                if (items != null)
                {
                    for (int i = 0; i < items.Length; i++)
                    {
                        ItemProto proto = items[i];
                        // Skips null entries, IDs of zero or below, and items with no name.
                        if (proto == null || proto.ID <= 0 || string.IsNullOrEmpty(proto.name))
                        {
                            continue;
                        }

                        List<ItemProto> bucket;
                        if (!groups.TryGetValue(proto.Type, out bucket))
                        {
                            bucket = new List<ItemProto>();
                            groups[proto.Type] = bucket;
                        }

                        bucket.Add(proto);
                    }
                }
            }
            catch (Exception ex)
            {
                DSP_Mod_Settings_Plugin.Log.LogWarning("[ModSettings] item list: could not read LDB.items: " + ex.Message);
            }

            for (int c = 0; c < CategoryOrder.Length; c++)
            {
                List<ItemProto> bucket;
                if (!groups.TryGetValue(CategoryOrder[c], out bucket) || bucket.Count == 0)
                {
                    continue;
                }

                // Sorts by name with an ordinal, case-insensitive comparison.
                bucket.Sort(CompareItems);
                CategoryView category = new CategoryView();
                category.Title = CategoryName(CategoryOrder[c]);
                Categories.Add(category);

                // Headers and rows are all placed at the origin here; ApplyFilter sets their real
                // positions.
                RectTransform header = UiFactory.Panel(_content, "category", 0f, 0f, PanelWidth - 32f, HeaderHeight, false);
                UiFactory.Label(header, category.Title, 8f, 0f, PanelWidth - 48f, 18, true, UiFactory.TextColor);
                category.Header = header;

                for (int i = 0; i < bucket.Count; i++)
                {
                    category.Rows.Add(BuildRow(bucket[i]));
                }
            }
        }

        /// <summary>
        /// A row-wide invisible button flips the checkbox, so clicking the name or icon acts like
        /// clicking the box. The lambda captures toggle before it is assigned below, and the null
        /// check also covers a CheckBox call that returns null.
        /// </summary>
        private static RowView BuildRow(ItemProto proto)
        {
            RowView view = new RowView();
            view.Proto = proto;

            RectTransform row = UiFactory.Panel(_content, "row", 0f, 0f, PanelWidth - 32f, RowHeight, false);
            view.Rect = row;

            Toggle toggle = null;
            UiFactory.InvisibleButton(row, "hit", 0f, 0f, PanelWidth - 32f, RowHeight - 4f, () =>
            {
                if (toggle != null)
                {
                    toggle.isOn = !toggle.isOn;
                }
            });

            UiFactory.Icon(row, "icon", 8f, 6f, IconSize, proto.iconSprite);
            UiFactory.Label(row, proto.name + "  (" + proto.ID + ")", 48f, 10f, PanelWidth - 150f, 16, false, UiFactory.TextColor);

            // Rows start ticked for IDs already in Selected, which is how the IDs passed to Open
            // show up.
            bool on = Selected.Contains(proto.ID);
            toggle = UiFactory.CheckBox(row, PanelWidth - 84f, 2f, on, null);
            if (toggle != null)
            {
                int captured = proto.ID;
                toggle.onValueChanged.AddListener(enabled => OnToggle(captured, enabled));
                // Only rows that got a toggle are added, keeping Toggles and ToggleIds the same
                // length.
                Toggles.Add(toggle);
                ToggleIds.Add(captured);
            }

            return view;
        }

        /// <summary>
        /// Lays rows out top-down: y starts at 4, each shown header adds 28 and each row adds 44.
        /// For example, a query matching two Resource items and one Material item puts the Resource
        /// header at 4, its rows at 32 and 76, the Material header at 120 and its row at 148,
        /// ending at y = 192. The content height is then max(200, 438) = 438.
        /// </summary>
        private static void ApplyFilter(string text)
        {
            if (_content == null)
            {
                return;
            }

            _filter = text ?? string.Empty;
            string query = _filter.Trim();

            float y = 4f;
            int visible = 0;
            for (int c = 0; c < Categories.Count; c++)
            {
                CategoryView category = Categories[c];
                bool headerShown = false;
                for (int i = 0; i < category.Rows.Count; i++)
                {
                    RowView row = category.Rows[i];
                    // Matches a case-insensitive substring of the item name only; the ID in the
                    // label is not searched.
                    bool match = query.Length == 0 ||
                                 row.Proto.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                    row.Rect.gameObject.SetActive(match);
                    if (!match)
                    {
                        continue;
                    }

                    if (!headerShown)
                    {
                        category.Header.gameObject.SetActive(true);
                        category.Header.anchoredPosition = new Vector2(0f, -y);
                        y += HeaderHeight;
                        headerShown = true;
                    }

                    row.Rect.anchoredPosition = new Vector2(0f, -y);
                    y += RowHeight;
                    visible++;
                }

                // A category with no matching rows loses its header too, so it leaves no gap.
                if (!headerShown)
                {
                    category.Header.gameObject.SetActive(false);
                }
            }

            if (_emptyRow != null)
            {
                bool empty = visible == 0;
                _emptyRow.gameObject.SetActive(empty);
                if (empty)
                {
                    _emptyRow.anchoredPosition = new Vector2(0f, -y);
                    // Separates the case where no item data was loaded from a search that matches
                    // nothing.
                    _emptyText.text = Categories.Count == 0
                        ? "Item list unavailable. Type an ID below."
                        : "No item matches this search.";
                    y += 30f;
                }
            }

            // Keeps the content at least as tall as the 438 px viewport.
            _content.sizeDelta = new Vector2(0f, Mathf.Max(y + 8f, 438f));
        }

        /// <summary>
        /// In multi-select mode, a box adds or removes its ID. In single-select mode, the set is
        /// reduced to this ID, or emptied when unticked, and the ID field mirrors it before the
        /// other boxes are unticked.
        /// </summary>
        private static void OnToggle(int id, bool on)
        {
            if (_syncing)
            {
                return;
            }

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
            }
            else
            {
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

                // Single-select lists: only one checkbox may be on at a time.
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
        }

        /// <summary>
        /// IDs are returned in ascending order, so Selected {57, 12, 3} yields [3, 12, 57]. In
        /// single-select mode only the smallest ID is kept. The callback is copied first because
        /// Close nulls _onPicked, and it runs after the window is gone.
        /// </summary>
        private static void Apply()
        {
            List<int> ids = new List<int>(Selected);
            ids.Sort();
            if (!_multiSelect && ids.Count > 1)
            {
                ids.RemoveRange(1, ids.Count - 1);
            }

            UnityAction<int[]> onPicked = _onPicked;
            int[] result = ids.ToArray();
            Close();

            if (onPicked != null)
            {
                onPicked(result);
            }
        }

        /// <summary>
        /// Text that does not parse as an integer does nothing and leaves the picker open. In
        /// multi-select mode a positive ID is added to the existing ticks. In single-select mode it
        /// replaces them, and "0" applies an empty array.
        /// </summary>
        private static void UseId(InputField field)
        {
            if (field == null)
            {
                return;
            }

            int id;
            if (!int.TryParse(field.text, out id))
            {
                return;
            }

            if (_multiSelect)
            {
                if (id > 0)
                {
                    Selected.Add(id);
                }
            }
            else
            {
                Selected.Clear();
                if (id > 0)
                {
                    Selected.Add(id);
                }
            }

            Apply();
        }

        /// <summary>
        /// Walks up from the owner to the first transform whose name starts with "content-".
        /// Failing that, it takes the enclosing UIOptionWindow, including an inactive one, and
        /// otherwise returns null.
        /// </summary>
        private static Transform FindOwnerPage(Transform owner)
        {
            Transform cursor = owner;
            while (cursor != null && !cursor.name.StartsWith("content-", StringComparison.Ordinal))
            {
                cursor = cursor.parent;
            }

            if (cursor == null && owner != null)
            {
                UIOptionWindow window = owner.GetComponentInParent<UIOptionWindow>(true);
                if (window != null)
                {
                    cursor = window.transform;
                }
            }

            return cursor;
        }

        private static string CategoryName(EItemType type)
        {
            // Uses the enum name, except that Unknown is shown as "Other".
            return type == EItemType.Unknown ? "Other" : type.ToString();
        }

        private static int CompareItems(ItemProto a, ItemProto b)
        {
            return string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase);
        }
    }

    // Closes the item list when its owning custom option page leaves.
    internal sealed class ItemListWatcher : MonoBehaviour
    {
        public Transform Owner;
        /// <summary>
        /// Tells "no owner given" apart from an owner that was later destroyed, which makes Owner
        /// compare equal to null.
        /// </summary>
        private bool _hasOwner;

        public void SetOwner(Transform owner)
        {
            Owner = owner;
            _hasOwner = owner != null;
        }

        /// <summary>
        /// Checked every frame; closing destroys this component's own object, so it stops after the
        /// first close.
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
