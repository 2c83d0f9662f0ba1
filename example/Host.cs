/*
 * The example host: does the part that BepInEx and the game play for the plug-in, and no more. It
 * builds the game's Options window on the stand-ins, lists the sample plug-ins in the loaded-plugin
 * table, creates every plug-in as BepInEx does, and opens the window on the Installed Mods tab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using DSP_Mod_Settings;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;

namespace ExampleHost
{
    /// <summary>
    /// Start must run before OpenInstalledMods, because Start is where Window and Manager are set.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Holds the Options window that Start builds. OpenInstalledMods and Program read it, so it
        /// is null until Start has run.
        /// </summary>
        public static UIOptionWindow Window;
        /// <summary>
        /// The one object that carries the settings plug-in and every sample plug-in as components.
        /// </summary>
        public static GameObject Manager;

        /// <summary>
        /// Starts everything under root: the .cfg files go to root/BepInEx/config and each sample
        /// plug-in lives in root/BepInEx/plugins/Name, where a page.cfg of its own may lie.
        /// </summary>
        public static void Start(string root)
        {
            // This has to come before any plug-in component is added: the BaseUnityPlugin
            // constructor puts each plug-in's .cfg path together from Paths.ConfigPath and its
            // GUID, for example root/BepInEx/config/example.plain.cfg.
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            // A small item table. Ids 1001 and 1002 match the PlainSample defaults for FuelId and
            // BlockedIds; 1003, the other id in BlockedIds, is not in the table.
            LDB.items = new ItemProtoSet
            {
                dataArray = new[]
                {
                    new ItemProto { ID = 1001, name = "Iron Ore", Type = EItemType.Resource },
                    new ItemProto { ID = 1002, name = "Copper Ore", Type = EItemType.Resource },
                    new ItemProto { ID = 1101, name = "Iron Ingot", Type = EItemType.Material },
                    new ItemProto { ID = 2001, name = "Conveyor Belt", Type = EItemType.Logistics }
                }
            };
            // The window is built before any plug-in component is added below.
            Window = BuildOptionWindow();

            // This order sets both the order of the loaded-plugin table entries and the order in
            // which the components are added.
            var plugins = new List<Type> { typeof(PlainSample), typeof(DeclarativeSample), typeof(RegisteringSample) };
            foreach (Type type in plugins)
            {
                // GetCustomAttribute returns null for a type without BepInPlugin, and
                // metadata.GUID would then throw, so every type in the list must carry the
                // attribute.
                var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                // Location points at a .dll that does not need to exist. SettingsFile.Find looks
                // for page.cfg in the directory of Location, for example
                // root/BepInEx/plugins/DeclarativeSample/page.cfg.
                string folder = Path.Combine(root, "BepInEx", "plugins", type.Name);
                // These entries are registered before AddComponent, so the BaseUnityPlugin
                // constructor finds each one by GUID and sets its Instance. Without them it would
                // make its own entry with the assembly's location. The indexer replaces an entry
                // if Start runs again.
                Chainloader.PluginInfos[metadata.GUID] = new PluginInfo
                {
                    Metadata = metadata,
                    Location = Path.Combine(folder, type.Name + ".dll")
                };
            }
            Manager = new GameObject("BepInEx_Manager");
            // The settings plug-in is added before the samples.
            Manager.AddComponent<DSP_Mod_Settings_Plugin>();
            foreach (Type type in plugins) Manager.AddComponent(type);
        }

        /// <summary>The player opens the Options window and chooses the Installed Mods tab.</summary>
        public static void OpenInstalledMods()
        {
            Window._OnOpen();
            EngineLoop.Step();
            // Only tab-button-1 and tab-button-2 are built in BuildOptionWindow. When tab-line has
            // no child named tab-button-modsettings, no click happens.
            Transform tab = Window.transform.Find("tab-line/tab-button-modsettings");
            if (tab != null) tab.GetComponent<Button>().onClick.Invoke();
            EngineLoop.Step();
        }

        private static UIOptionWindow BuildOptionWindow()
        {
            Font font = new Font("SAIRASB");
            // The overlay canvas is 1920 by 1080, and UIRoot.instance points at it.
            RectTransform overlay = Node("Overlay Canvas", null, 1920f, 1080f);
            overlay.gameObject.AddComponent<Canvas>();
            UIRoot.instance = new GameObject("UI Root").AddComponent<UIRoot>();
            UIRoot.instance.overlayCanvas = overlay.GetComponent<Canvas>();
            // After Stretch a node fills its parent, so the zero size given to Node means "as
            // large as the parent".
            RectTransform top = Stretch(Node("Top Windows", overlay, 0f, 0f));
            RectTransform windowNode = Node("Option Window", top, 1400f, 900f);
            windowNode.gameObject.AddComponent<Image>();
            var window = windowNode.gameObject.AddComponent<UIOptionWindow>();

            RectTransform tabLine = Node("tab-line", windowNode, 1400f, 40f);
            RectTransform details = Stretch(Node("details", windowNode, 0f, 0f));
            details.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.12f, 0.9f);
            // The loop fills these four lists, so index i - 1 in each of them belongs to tab i.
            var buttons = new List<UIButton>();
            var tweeners = new List<Tweener>();
            var texts = new List<Text>();
            var reverts = new List<UIButton>();
            // Two tabs, Gameplay and Video. Each gets a tab button with a caption and a content
            // page under details.
            for (int i = 1; i <= 2; i++)
            {
                RectTransform tab = Node("tab-button-" + i, tabLine, 150f, 40f);
                // Buttons are 150 wide and placed every 160, which leaves a gap of 10: tab 1 sits
                // at x 0 and tab 2 at x 160.
                tab.anchoredPosition = new Vector2(160f * (i - 1), 0f);
                var image = tab.gameObject.AddComponent<Image>();
                tab.gameObject.AddComponent<Button>();
                var uiButton = tab.gameObject.AddComponent<UIButton>();
                uiButton.transitions = new[] { new UIButton.Transition { target = image, normalColor = new Color(0.2f, 0.3f, 0.4f, 1f) } };
                tab.gameObject.AddComponent<Localizer>();
                var caption = Node("text", tab, 150f, 40f).gameObject.AddComponent<Text>();
                caption.text = i == 1 ? "Gameplay" : "Video";
                caption.font = font;
                buttons.Add(uiButton);
                texts.Add(caption);

                RectTransform page = Stretch(Node("content-" + i, details, 0f, 0f));
                tweeners.Add(page.gameObject.AddComponent<Tweener>());
                var label = Node("label", page, 300f, 30f).gameObject.AddComponent<Text>();
                label.text = "Vanilla row";
                label.font = font;
                label.fontSize = 18;
                // Each page holds one row of each control: a label, a toggle with on and off
                // sprites, a combo box with its dropdown list, and a revert button.
                RectTransform toggle = Node("toggle", page, 40f, 40f);
                var toggleImage = toggle.gameObject.AddComponent<Image>();
                toggle.gameObject.AddComponent<Toggle>().targetGraphic = toggleImage;
                var uiToggle = toggle.gameObject.AddComponent<UIToggle>();
                uiToggle.image = toggleImage;
                uiToggle.onSprite = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
                uiToggle.offSprite = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
                RectTransform combo = Node("combo", page, 200f, 30f);
                combo.gameObject.AddComponent<UIComboBox>().dropdownGroup = Node("Dropdown List", combo, 200f, 100f);
                RectTransform revert = Node("revert-button", page, 120f, 30f);
                revert.gameObject.AddComponent<Image>();
                reverts.Add(revert.gameObject.AddComponent<UIButton>());
                // Only content-1 starts active.
                page.gameObject.SetActive(i == 1);
            }
            window.applyButton = buttons[0];
            window.tabButtons = buttons.ToArray();
            window.tabTweeners = tweeners.ToArray();
            window.tabTexts = texts.ToArray();
            window.revertButtons = reverts.ToArray();
            // The window stays hidden until OpenInstalledMods calls _OnOpen.
            windowNode.gameObject.SetActive(false);
            return window;
        }

        private static RectTransform Node(string name, Transform parent, float width, float height)
        {
            var rt = (RectTransform)new GameObject(name).transform;
            // Passing false keeps the local size and position as set, not world ones. A null
            // parent leaves the node at the root.
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(width, height);
            return rt;
        }

        private static RectTransform Stretch(RectTransform rt)
        {
            // Anchors from (0,0) to (1,1) with a zero sizeDelta make the node cover its parent
            // exactly.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            return rt;
        }
    }
}
