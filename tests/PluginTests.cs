/*
 * Builds the one world all tests share and checks the plug-in's start-up. The first World.Start
 * sends console output to Log, copies page.cfg into a fresh temporary BepInEx tree with bad lines
 * appended, starts the example host there and opens the installed-mods tab. The action helpers
 * Choose, Type, Click and Press each end by stepping an engine frame. Controls are found by the
 * label text drawn beside them. Parallel runs are off, since every test uses this static state.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using DSP_Mod_Settings.Integration;
using HarmonyLib;
using ExampleHost;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSP_Mod_Settings.Tests
{
    /// <summary>One world a run, as the plug-in injects its tab once per process.</summary>
    public static class World
    {
        /// <summary>
        /// A new folder under the temp path each run, so no config saved by an earlier run is read
        /// back.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "modsettings-" + Guid.NewGuid().ToString("N"));
        public static readonly StringWriter Log = new StringWriter();
        private static bool _started;

        public static Transform Page { get { return Host.Window.transform.Find("details/content-modsettings"); } }

        public static void Start()
        {
            if (_started) return;
            _started = true;
            Console.SetOut(Log);
            string plugins = Path.Combine(Root, "BepInEx", "plugins", "DeclarativeSample");
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins", "DeclarativeSample", "page.cfg"), Path.Combine(plugins, "page.cfg"));
            // Appends an unknown keyword, a second Gameplay/Speed entry, an entry with no matching
            // config key and one with no slash, each of which should log a warning.
            File.AppendAllText(Path.Combine(plugins, "page.cfg"), "frobnicate now\nentry Gameplay/Speed | Again\nentry Gameplay/Missing | Gone\nentry NoSlash\n");
            Host.Start(Root);
            Host.OpenInstalledMods();
        }

        public static void Choose(string mod)
        {
            Start();
            Transform nav = Page.Find("modsettings-nav/modsettings-nav-scroll/viewport/content");
            // Every navigation button whose text matches is clicked; with no match nothing is
            // clicked and the frame still steps.
            for (int i = 0; i < nav.childCount; i++)
                if (nav.GetChild(i).GetComponentInChildren<Text>().text == mod) nav.GetChild(i).GetComponent<Button>().onClick.Invoke();
            EngineLoop.Step();
        }

        public static Transform Content { get { return Page.Find("modsettings-scroll/viewport/content"); } }

        public static string[] Texts(Transform root)
        {
            // Empty texts are dropped, so checks such as Take(9) or Skip(7) count only texts that
            // show something.
            return root.GetComponentsInChildren<Text>().Select(t => t.text).Where(t => t.Length > 0).ToArray();
        }

        /// <summary>The control drawn offset siblings after (or before) the label that reads text.</summary>
        public static T Control<T>(string label, int offset = 1) where T : Component
        {
            // The first label with this exact text wins, and offset counts siblings from its
            // index, for example 2 for the field after a ranged row's slider.
            Transform row = Content.GetComponentsInChildren<Text>().First(t => t.text == label).transform;
            int i = 0;
            while (row.parent.GetChild(i) != row) i++;
            return row.parent.GetChild(i + offset).GetComponentInChildren<T>();
        }

        public static void Type(InputField field, string text)
        {
            // Setting the text fires onValueChanged, then onEndEdit ends the edit as leaving the
            // field would, and the frame step lets the page act.
            field.text = text;
            field.onEndEdit.Invoke(text);
            EngineLoop.Step();
        }

        public static void Click(Button button)
        {
            button.onClick.Invoke();
            EngineLoop.Step();
        }

        public static void Press(KeyCode key)
        {
            // The key is newly down for this one frame only, while modifiers pressed directly with
            // Input.Press stay held.
            Input.Press(key);
            EngineLoop.Step();
            Input.Release(key);
        }

        public static string Saved(string guid)
        {
            return File.ReadAllText(Path.Combine(Root, "BepInEx", "config", guid + ".cfg"));
        }

        public static void ClickTab(string title)
        {
            Click(Content.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == title));
        }

        public static bool BannerShown
        {
            get { return Page.GetComponentsInChildren<Text>().Any(t => t.text.StartsWith("Changes are saved")); }
        }
    }

    public class StartTests
    {
        [Fact]
        public void AwakeLogsAndInjectsTheInstalledModsTab()
        {
            World.Start();
            string log = World.Log.ToString();
            Assert.Contains("Loaded!", log);
            Assert.Contains("==== UI PROBE: cloned page (vanilla rows) ====", log);
            Assert.Contains("==== UI PROBE: tab-line ====", log);
            Assert.Equal(3, Host.Window.tabButtons.Length);
            Assert.Equal("Installed Mods", Host.Window.tabButtons[2].GetComponentInChildren<Text>().text);
            Assert.True(World.Page.gameObject.activeSelf);
            // Switching to tab 0 hides the page, and clicking the third tab button shows it again.
            Host.Window.SetTabIndex(0, false);
            Assert.False(World.Page.gameObject.activeSelf);
            Host.Window.tabButtons[2].GetComponent<Button>().onClick.Invoke();
            Assert.True(World.Page.gameObject.activeSelf);
        }

        [Fact]
        public void ThemeFontReplacesAFallbackReadBeforeIt()
        {
            World.Start();
            // With the factory's private cached font cleared by reflection, it must still report
            // ready, and adopting the theme from the page must give new labels that page's font.
            typeof(UiFactory).GetField("_font", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Assert.True(UiFactory.IsReady);
            UiFactory.AdoptTheme((RectTransform)World.Page);
            Assert.Equal("SAIRASB", UiFactory.Label(new GameObject("probe").transform, "x", 0f, 0f, 10f).font.name);
        }

        [Fact]
        public void NavigationListsOtherModsSortedByName()
        {
            World.Start();
            Transform nav = World.Page.Find("modsettings-nav/modsettings-nav-scroll/viewport/content");
            Assert.Equal(new[] { "Declarative Sample", "Plain Sample", "Registering Sample" }, World.Texts(nav));
            // The plug-in itself is loaded yet absent from the list, which is ordered by name.
            Assert.True(Chainloader.PluginInfos.ContainsKey("com.solvetor.DSP_mod_settings"));
            World.Choose("Plain Sample");
            Assert.Equal("Plain Sample", World.Texts(World.Content)[0]);
            Color[] tints = nav.GetComponentsInChildren<Button>().Select(b => b.targetGraphic.color).ToArray();
            // Only the chosen mod's button, the second, takes the active colour.
            Assert.Equal(new[] { UiFactory.ButtonColor, UiFactory.ButtonActiveColor, UiFactory.ButtonColor }, tints);
        }

        [Fact]
        public void QuitShutsThePickerAndDestroyUnpatches()
        {
            World.Choose("Plain Sample");
            World.Click(World.Control<Button>("FuelId"));
            Transform picker = UIRoot.instance.overlayCanvas.transform.Find("modsettings-item-list");
            EngineLoop.Quit();
            picker.GetComponentsInChildren<InputField>().First(f => f.name == "id").text = "2001";
            World.Click(picker.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>()?.text == "Use ID"));
            Assert.DoesNotContain("FuelId = 2001", World.Saved("example.plain"));
            // The quitting flag is cleared and the picker destroyed, so later tests in this shared
            // world can use pickers again.
            typeof(ItemListWindow).GetField("_quitting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            UnityEngine.Object.Destroy(picker.gameObject);

            var open = AccessTools.Method(typeof(UIOptionWindow), "_OnOpen");
            Assert.NotEmpty(Harmony.GetPatchInfo(open).Postfixes);
            UnityEngine.Object.Destroy(Host.Manager.GetComponent<DSP_Mod_Settings_Plugin>());
            // After the frame step the plug-in's postfix on UIOptionWindow._OnOpen is gone;
            // GetPatchInfo may then give null, hence the empty-list fallback.
            EngineLoop.Step();
            Assert.Empty(Harmony.GetPatchInfo(open)?.Postfixes ?? new List<Patch>().AsReadOnly());
            // Adding the component again patches once more, leaving a working plug-in for later
            // tests.
            Host.Manager.AddComponent<DSP_Mod_Settings_Plugin>();
            Assert.NotEmpty(Harmony.GetPatchInfo(open).Postfixes);
        }

        [Fact]
        public void EmptyTableShowsTheNoModMessage()
        {
            World.Start();
            var saved = new Dictionary<string, PluginInfo>(Chainloader.PluginInfos);
            // Every mod but the plug-in itself leaves the Chainloader table for one Build, and the
            // finally block puts them back even if Build throws.
            foreach (string guid in saved.Keys) if (guid != "com.solvetor.DSP_mod_settings") Chainloader.PluginInfos.Remove(guid);
            var page = (RectTransform)new GameObject("content-empty").transform;
            try { OptionTabBuilder.Build(page); }
            finally { foreach (var pair in saved) Chainloader.PluginInfos[pair.Key] = pair.Value; }
            Assert.Contains("No other mod was loaded by BepInEx.", World.Texts(page));
            Assert.Empty(page.Find("modsettings-nav/modsettings-nav-scroll/viewport/content").GetComponentsInChildren<Button>());
            // Children are detached from the last so indices do not shift, then the shared page is
            // rebuilt from the restored table.
            for (int i = World.Page.childCount - 1; i >= 0; i--) World.Page.GetChild(i).SetParent(null, false);
            OptionTabBuilder.Build((RectTransform)World.Page);
        }
    }
}
