// Stand-in for the game's menu system (Assembly-CSharp): MenuManager keeps the open pages, MenuPage, MenuButton,
// and the game's Settings page with its Gamepad / Language / Back buttons.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    // Raised after a page is registered as open; MenuLib hooks the Settings page through it.
    public static event Action<MenuPage> PageOpened;
    public List<MenuPage> openPages = new();

    private void Awake() => instance = this;

    public void PageAdd(MenuPage page)
    {
        if (page == null || openPages.Contains(page))
        {
            return;
        }
        openPages.Add(page);
        Console.WriteLine($"[Menu] open {page.gameObject.name}");
        PageOpened?.Invoke(page);
    }

    public void PageRemove(MenuPage page)
    {
        if (openPages.Remove(page))
        {
            Console.WriteLine($"[Menu] close {page.gameObject.name}");
        }
    }

    public int HighestOpenPriority()
    {
        openPages.RemoveAll(p => p == null);
        int highest = 0;
        foreach (MenuPage page in openPages)
        {
            highest = Math.Max(highest, page.interactionPriority);
        }
        return highest;
    }

    // The game's Settings page: opening it builds the page and its button column (the open one is reused).
    public MenuPageSettings PageOpenSettings()
    {
        MenuPageSettings open = openPages.Find(p => p is MenuPageSettings && p != null) as MenuPageSettings;
        if (open != null)
        {
            return open;
        }
        // Unlike the game's Settings page, which offers more options, this stub builds a bare page
        // from code with only three labelled buttons, and only Back does anything when pressed.
        GameObject pageObject = new("Menu Page Settings", typeof(RectTransform));
        pageObject.transform.SetParent(transform, false);
        MenuPageSettings page = pageObject.AddComponent<MenuPageSettings>();
        MenuButton gamepad = AddButton(page.transform, "Gamepad", 100);
        MenuButton language = AddButton(page.transform, "Language", 60);
        MenuButton back = AddButton(page.transform, "Back", 20);
        back.onClick = () =>
        {
            PageRemove(page);
            Destroy(page.gameObject);
        };
        Link(gamepad, null, language);
        Link(language, gamepad, back);
        Link(back, language, null);
        PageAdd(page);
        return page;
    }

    private static MenuButton AddButton(Transform page, string label, float y)
    {
        GameObject buttonObject = new("Menu Button - " + label, typeof(RectTransform));
        buttonObject.transform.SetParent(page, false);
        buttonObject.transform.localPosition = new Vector3(0, y, 0);
        MenuButton button = buttonObject.AddComponent<MenuButton>();
        button.originalButtonPosition = buttonObject.transform.localPosition;
        button.menuSelectableElement = buttonObject.AddComponent<Selectable>();
        GameObject labelObject = new("Label", typeof(RectTransform));
        labelObject.transform.SetParent(buttonObject.transform, false);
        TextMeshProUGUI text = labelObject.AddComponent<TextMeshProUGUI>();
        text.text = label;
        text.enableAutoSizing = true;
        text.fontSizeMin = 20;
        text.fontSizeMax = 30;
        text.fontSize = 30;
        return button;
    }

    private static void Link(MenuButton button, MenuButton up, MenuButton down)
    {
        Navigation navigation = button.menuSelectableElement.navigation;
        navigation.mode = Navigation.Mode.Explicit;
        navigation.selectOnUp = up != null ? up.menuSelectableElement : null;
        navigation.selectOnDown = down != null ? down.menuSelectableElement : null;
        button.menuSelectableElement.navigation = navigation;
    }
}

public class MenuPage : MonoBehaviour
{
    public int interactionPriority;
}

public class MenuPageSettings : MenuPage
{
}

public class MenuButton : MonoBehaviour
{
    public Vector3 originalButtonPosition;
    public Selectable menuSelectableElement;
    // What pressing the button does.
    public Action onClick;
}
