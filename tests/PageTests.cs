/*
 * Drives the three example mods' pages through World the way a player would: choosing a mod,
 * typing, setting toggles, sliders and combo boxes, clicking and pressing keys. Each test then
 * checks what reached the saved .cfg file, the mod's setters, the log and the drawn texts. Plain
 * Sample's page is drawn from its config entries, Declarative Sample's page from page.cfg, and
 * Registering Sample's tabs through ModSettingsApi. All tests share one started world, so a value
 * one test saves is still there for the next.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DSP_Mod_Settings.Integration;
using ExampleHost;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Youthcat;
using Xunit;

namespace DSP_Mod_Settings.Tests
{
    public class ConfigEntryPageTests
    {
        [Fact]
        public void ShowsHeaderAndRowsAndSavesAnEditWithTheBanner()
        {
            World.Choose("Plain Sample");
            string[] texts = World.Texts(World.Content);
            Assert.Equal(new[] { "Plain Sample", "GUID", "example.plain", "Version", "1.0.0", "Assembly", "PlainSample.dll", "Settings (10)", "General" }, texts.Take(9));
            Assert.False(World.BannerShown);
            World.Type(World.Control<InputField>("Count"), "7");
            Assert.Contains("Count = 7", World.Saved("example.plain"));
            Assert.True(World.BannerShown);
            // Choosing the mod again takes the banner away, although the edit stays saved.
            World.Choose("Plain Sample");
            Assert.False(World.BannerShown);
        }

        [Fact]
        public void EachControlWritesItsTypeAndRangesClamp()
        {
            World.Choose("Plain Sample");
            World.Control<Toggle>("Enabled").isOn = false;
            // Combo boxes sit one sibling before their label, hence offset -1; these indexes are
            // expected to save as High and Small.
            World.Control<UIComboBox>("Quality", -1).selectedIndex = 2;
            World.Control<UIComboBox>("Size", -1).selectedIndex = 0;
            World.Type(World.Control<InputField>("Greeting"), "Hi there");
            // A ranged number draws a slider right after its label and a text field after that, so
            // offset 2 reaches the field.
            InputField speed = World.Control<InputField>("Speed", 2);
            // 99 lies above the range, so the slider and the saved value both end at its top, 5.
            World.Type(speed, "99");
            Assert.Equal(5f, World.Control<Slider>("Speed").value);
            // Unparsable text is logged as rejected, leaves the saved 5 in place and puts the
            // field back to 5.
            World.Type(speed, "fast");
            string saved = World.Saved("example.plain");
            Assert.Contains("Enabled = false", saved);
            Assert.Contains("Quality = High", saved);
            Assert.Contains("Size = Small", saved);
            Assert.Contains("Greeting = Hi there", saved);
            Assert.Contains("Speed = 5", saved);
            Assert.Contains("rejected Speed: 'fast'", World.Log.ToString());
            Assert.Equal("5", speed.text);
        }

        [Fact]
        public void LeavingAFieldUneditedKeepsAValueItShowsShortened()
        {
            World.Start();
            // Reads the live entry from the plug-in's ConfigFile by key, without going through the
            // page.
            ConfigEntryBase Entry(string key) { return Chainloader.PluginInfos["example.plain"].Instance.Config.First(p => p.Key.Key == key).Value; }
            string letter = "Dear reader,\n" + new string('x', 200);
            Entry("Greeting").BoxedValue = letter;
            Entry("Speed").BoxedValue = 1.23456f;
            World.Choose("Plain Sample");
            InputField greeting = World.Control<InputField>("Greeting"), speed = World.Control<InputField>("Speed", 2);
            // Writing back exactly what the fields show must leave both entries as they were, so a
            // shortened display must never be saved over the full value.
            World.Type(greeting, greeting.text);
            World.Type(speed, speed.text);
            Assert.Equal(letter, Entry("Greeting").BoxedValue);
            Assert.Equal(1.23456f, Entry("Speed").BoxedValue);
        }
    }

    public class KeyCaptureTests
    {
        [Fact]
        public void PressedKeyIsStoredAndEscapeRestoresTheCaption()
        {
            World.Choose("Plain Sample");
            Button box = World.Control<Button>("ToggleKey");
            Text caption = box.GetComponentInChildren<Text>();
            // Clicking starts a capture, which replaces the caption (F5 before) with something
            // else.
            World.Click(box);
            Assert.NotEqual("F5", caption.text);
            // World.Press keeps F7 down for a single frame; the capture saves it and shows its
            // name.
            World.Press(KeyCode.F7);
            Assert.Contains("ToggleKey = F7", World.Saved("example.plain"));
            Assert.Equal("F7", caption.text);
            World.Click(box);
            // Escape cancels the capture: the caption goes back to the stored key and nothing new
            // is saved.
            World.Press(KeyCode.Escape);
            Assert.Equal("F7", caption.text);
            Assert.Contains("ToggleKey = F7", World.Saved("example.plain"));
        }

        [Fact]
        public void CombinationKeepsHeldModifiers()
        {
            World.Choose("Plain Sample");
            World.Click(World.Control<Button>("OpenShortcut"));
            // Shift goes down a frame before P, so by P's frame it is only held; the capture keeps
            // it as a modifier joined by ' + '.
            Input.Press(KeyCode.LeftShift);
            EngineLoop.Step();
            World.Press(KeyCode.P);
            Input.Release(KeyCode.LeftShift);
            Assert.Contains("OpenShortcut = LeftShift + P", World.Saved("example.plain"));
        }
    }

    public class ItemPickerTests
    {
        /// <summary>
        /// Null while no picker is open under the overlay canvas.
        /// </summary>
        private static Transform Picker { get { return UIRoot.instance.overlayCanvas.transform.Find("modsettings-item-list"); } }

        private static void Press(string caption)
        {
            World.Click(Picker.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>() != null && b.GetComponentInChildren<Text>().text == caption));
        }

        [Fact]
        public void SingleIdIsPickedBySearchAndRawId()
        {
            World.Choose("Plain Sample");
            Button fuel = World.Control<Button>("FuelId");
            World.Click(fuel);
            Assert.Contains("Select an item", World.Texts(Picker));
            // As in Unity, a click goes to the nearest button above what it hits: the body keeps it.
            Transform hit = Picker.GetComponentsInChildren<Text>().First(t => t.text == "Select an item").transform;
            while (hit.GetComponent<Button>() == null) hit = hit.parent;
            World.Click(hit.GetComponent<Button>());
            Assert.NotNull(Picker);
            // Setting the search text alone, with no end-edit or frame step, is enough to refilter
            // the rows.
            Picker.GetComponentsInChildren<InputField>().First(f => f.name == "search").text = "ingot";
            string[] shown = World.Texts(Picker);
            Assert.Contains("Iron Ingot  (1101)", shown);
            Assert.DoesNotContain("Iron Ore  (1001)", shown);
            // Use ID takes the typed id even when no shown row matches, and the caption then uses
            // one space before the id where rows use two.
            Picker.GetComponentsInChildren<InputField>().First(f => f.name == "id").text = "1002";
            Press("Use ID");
            Assert.Null(Picker);
            Assert.Contains("FuelId = 1002", World.Saved("example.plain"));
            Assert.Equal("Copper Ore (1002)", fuel.GetComponentInChildren<Text>().text);
        }

        [Fact]
        public void ListAppliesSortedIdsAndClosesOnAnotherMod()
        {
            World.Choose("Plain Sample");
            World.Click(World.Control<Button>("BlockedIds"));
            Assert.Contains("Select items", World.Texts(Picker));
            // A row's label and toggle share a parent, so the toggle is reached through the
            // label's parent.
            Toggle Row(string label) { return Picker.GetComponentsInChildren<Text>().First(t => t.text == label).transform.parent.GetComponentInChildren<Toggle>(); }
            Assert.True(Row("Copper Ore  (1002)").isOn);
            Row("Copper Ore  (1002)").isOn = false;
            Row("Iron Ingot  (1101)").isOn = true;
            // Apply saves the checked ids ascending as a comma list: 1003 was checked already,
            // 1002 is dropped and 1101 added, giving 1003,1101.
            Press("Apply");
            Assert.Contains("BlockedIds = 1003,1101", World.Saved("example.plain"));
            // With the picker open again, choosing another mod closes it.
            World.Click(World.Control<Button>("BlockedIds"));
            World.Choose("Registering Sample");
            Assert.Null(Picker);
        }
    }

    public class DeclarativePageTests
    {
        [Fact]
        public void ShowsDeclaredTabsAndRowsWithHintsAndSkipsBadLines()
        {
            World.Choose("Declarative Sample");
            // The first seven texts are the header's title and its GUID, Version and Assembly
            // pairs, so the declared tab names follow them.
            Assert.Equal(new[] { "General", "Gameplay", "Controls", "Misc", "Note" }, World.Texts(World.Content).Skip(7).Take(5));
            World.ClickTab("Gameplay");
            string[] texts = World.Texts(World.Content);
            Assert.Contains("Movement", texts);
            Assert.Single(texts, "requires restart");
            Assert.Equal("requires restart", texts.Last());
            // Typing 12 saves the clamped 10 and leaves the banner off, while the Difficulty
            // change below turns it on.
            World.Type(World.Control<InputField>("Walking speed", 2), "12");
            Assert.False(World.BannerShown);
            World.Control<UIComboBox>("Difficulty", -1).selectedIndex = 2;
            Assert.True(World.BannerShown);
            string saved = World.Saved("example.declarative");
            Assert.Contains("Speed = 10", saved);
            Assert.Contains("Difficulty = Hard", saved);
            // These four messages come from the bad lines World.Start appends to the copied
            // page.cfg; the page still draws without them.
            string log = World.Log.ToString();
            Assert.Contains("unknown declaration \"frobnicate\"", log);
            Assert.Contains("an entry needs Section/Key", log);
            Assert.Contains("entry \"Gameplay/Speed\" declared twice, line ignored", log);
            Assert.Contains("no config entry \"Gameplay/Missing\", line ignored", log);
        }

        [Fact]
        public void KeyHintCapturesIntoAStringEntry()
        {
            World.Choose("Declarative Sample");
            World.ClickTab("Controls");
            // A key hint on a string entry saves the combination as text in its own form, Ctrl+D,
            // unlike the ' + '-joined key names a shortcut entry gets.
            World.Click(World.Control<Button>("Dash keys"));
            Input.Press(KeyCode.LeftControl);
            EngineLoop.Step();
            World.Press(KeyCode.D);
            Input.Release(KeyCode.LeftControl);
            Assert.Contains("Dash = Ctrl+D", World.Saved("example.declarative"));
        }
    }

    public class RegistrationTests
    {
        /// <summary>
        /// Starts the world if needed and returns the sample's live component, so tests read what
        /// its setters received.
        /// </summary>
        private static RegisteringSample Sample { get { World.Start(); return Host.Manager.GetComponent<RegisteringSample>(); } }

        [Fact]
        public void EditsReachTheSetterAndOnlyRestartOptionsShowTheBanner()
        {
            // Set before the page is drawn, so the field shows it; typing that shown text back
            // must keep it exact.
            Sample.Volume = 0.12345f;
            World.Choose("Registering Sample");
            // After the seven header texts come the tabs Main and More, the group Numbers and its
            // first row, Count.
            Assert.Equal(new[] { "Main", "More", "Numbers", "Count" }, World.Texts(World.Content).Skip(7).Take(4));
            InputField volume = World.Control<InputField>("Volume");
            World.Type(volume, volume.text);
            Assert.Equal(0.12345f, Sample.Volume);
            World.Type(volume, "0.8");
            Assert.Equal(0.8f, Sample.Volume);
            Assert.False(World.BannerShown);
            // Count's edit turns the banner on where Volume's did not.
            World.Type(World.Control<InputField>("Count"), "5");
            Assert.Equal(5, Sample.Count);
            Assert.True(World.BannerShown);
            World.Type(World.Control<InputField>("Count"), "lots");
            Assert.Equal(5, Sample.Count);
            Assert.Contains("rejected Count: 'lots'", World.Log.ToString());
            // Level is ranged (slider, then field), so 50 reaches the setter clamped to 10.
            World.Type(World.Control<InputField>("Level", 2), "50");
            Assert.Equal(10, Sample.Level);
        }

        [Fact]
        public void SecondTabDrawsTextSelectionAndKeyRows()
        {
            World.Choose("Registering Sample");
            World.ClickTab("More");
            World.Type(World.Control<InputField>("Title"), "Renamed");
            // Index 0 of Mode reaches the setter as the string Slow, and the captured key reaches
            // Key as its name.
            World.Control<UIComboBox>("Mode", -1).selectedIndex = 0;
            World.Click(World.Control<Button>("Key"));
            World.Press(KeyCode.F9);
            Assert.Equal("Renamed", Sample.Title);
            Assert.Equal("Slow", Sample.Mode);
            Assert.Equal("F9", Sample.Key);
        }

        [Fact]
        public void BadArgumentsWarnAndRegisterNothing()
        {
            World.Start();
            // The calls have, in turn, an empty GUID, an empty group title, a null getter and null
            // options; each only logs a warning and adds nothing to the page.
            ModSettingsApi.RegisterTab("", "Ghost").Group("Ghosts").Int("Ghost", () => 1, v => { });
            ModSettingsApi.RegisterTab("example.registering", "Main").Group("").Int("Ghost", () => 1, v => { });
            ModSettingsApi.RegisterTab("example.registering", "Main").Group("Numbers").Int("Ghost", null, v => { });
            ModSettingsApi.RegisterTab("example.registering", "Main").Group("Numbers").Selection("Ghost", () => "a", v => { }, null);
            string log = World.Log.ToString();
            Assert.Contains("RegisterTab needs a non-empty mod GUID and title; call ignored.", log);
            Assert.Contains("Group needs a non-empty title; call ignored.", log);
            Assert.Contains("Int('Ghost') ignored: a label and both get/set are required.", log);
            Assert.Contains("Selection('Ghost') ignored: an options array is required.", log);
            World.Choose("Registering Sample");
            Assert.DoesNotContain("Ghost", World.Texts(World.Content));
            Assert.DoesNotContain("Ghosts", World.Texts(World.Content));
        }
    }
}
