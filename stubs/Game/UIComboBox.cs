/*
 * Stand-in for the game's combo box (namespace UnityEngine.UI.Youthcat): a list of entries with a
 * selected index whose change raises onSelectedIndexChange. No drop-down is drawn.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.UI.Youthcat
{
    public class UIComboBox : MonoBehaviour
    {
        public enum EStayOnTop { None, Top, Bottom }

        public class EntryData
        {
            public string text;

            public EntryData(string text) { this.text = text; }
        }

        private int _selectedIndex = -1;
        private Func<string, string> _translator;
        public readonly List<EntryData> Entries = new List<EntryData>();
        public bool autoWidth;
        public bool allowInputText;
        public RectTransform dropdownGroup;
        public EStayOnTop stayOnTop;
        public RectTransform targetTransform;
        public event Action<int> onSelectedIndexChange;

        public void SetTranslator(Func<string, string> translator) { _translator = translator; }
        public void ClearEntries() { Entries.Clear(); }
        public void AddEntry(EntryData entry) { Entries.Add(entry); }

        public int selectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                if (value == _selectedIndex) return;
                _selectedIndex = value;
                if (onSelectedIndexChange != null) onSelectedIndexChange(value);
            }
        }
    }
}
