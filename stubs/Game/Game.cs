/*
 * Stand-in for the game's own classes that the plug-in touches (the Options window, its buttons,
 * tweeners and toggles, the UI root and the item database). The game itself is not rebuilt: each
 * class holds only the members the plug-in reads, with plain behaviour for the two window methods
 * that it patches.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Tweener : MonoBehaviour { }

public class Localizer : MonoBehaviour { }

public class UIButton : MonoBehaviour
{
    [Serializable]
    public class Transition
    {
        public Graphic target;
        public Color normalColor;
        public Color mouseoverColor;
        public Color pressedColor;
    }

    public Transition[] transitions;
}

public class UIToggle : MonoBehaviour
{
    public Sprite onSprite;
    public Sprite offSprite;
    public Image image;
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public Canvas overlayCanvas;
}

public class UIOptionWindow : MonoBehaviour
{
    public UIButton[] tabButtons = new UIButton[0];
    public Tweener[] tabTweeners = new Tweener[0];
    public Text[] tabTexts = new Text[0];
    public UIButton[] revertButtons = new UIButton[0];
    public UIButton applyButton;
    public UIButton revertAllButton;

    /// <summary>Opening the window shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen()
    {
        gameObject.SetActive(true);
    }

    /// <summary>Shows the page of the chosen tab and hides the others.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTabIndex(int index, bool immediate)
    {
        for (int i = 0; i < tabTweeners.Length; i++)
        {
            if (tabTweeners[i] != null) tabTweeners[i].gameObject.SetActive(i == index);
        }
    }
}

public enum EItemType
{
    Unknown, Resource, Material, Component, Product, Logistics, Production, Decoration, Turret, Defense, DarkFog, Matrix
}

public class ItemProto
{
    public int ID;
    public string name;
    public EItemType Type;
    public Sprite iconSprite;
}

public class ItemProtoSet
{
    public ItemProto[] dataArray = new ItemProto[0];

    public ItemProto Select(int id)
    {
        foreach (ItemProto proto in dataArray) if (proto != null && proto.ID == id) return proto;
        return null;
    }
}

public static class LDB
{
    public static ItemProtoSet items;
}
