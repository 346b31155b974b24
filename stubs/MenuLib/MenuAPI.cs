// Stand-in for MenuLib's MenuAPI: builds menu elements as game objects with TextMeshProUGUI labels and adds
// registered builders to the game's Settings page each time it opens.
using System;
using System.Collections.Generic;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MenuLib;

public delegate void BuilderDelegate(Transform parent);

public delegate RectTransform ScrollViewBuilderDelegate(Transform scrollView);

public static class MenuAPI
{
    private static readonly List<BuilderDelegate> settingsBuilders = new();

    static MenuAPI()
    {
        MenuManager.PageOpened += page =>
        {
            if (page is MenuPageSettings)
            {
                foreach (BuilderDelegate builder in settingsBuilders.ToArray())
                {
                    builder(page.transform);
                }
            }
        };
    }

    public static void AddElementToSettingsMenu(BuilderDelegate builderDelegate) => settingsBuilders.Add(builderDelegate);

    public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition)
    {
        REPOButton button = Create<REPOButton>("Button", text, parent, localPosition, new Vector2(200, 30));
        button.onClick = onClick;
        button.menuButton = button.gameObject.AddComponent<MenuButton>();
        button.menuButton.menuSelectableElement = button.gameObject.AddComponent<Selectable>();
        button.menuButton.originalButtonPosition = button.transform.localPosition;
        button.menuButton.onClick = () => button.onClick?.Invoke();
        return button;
    }

    public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition)
    {
        return Create<REPOLabel>("Label", text, parent, localPosition, new Vector2(300, 30));
    }

    public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition,
        string leftButtonText, string rightButtonText, bool defaultValue)
    {
        REPOToggle toggle = Create<REPOToggle>("Toggle", text, parent, localPosition, new Vector2(300, 40));
        toggle.leftButtonText = leftButtonText;
        toggle.rightButtonText = rightButtonText;
        toggle.valueTMP = AddText(toggle.transform, "Value", "");
        toggle.SetState(defaultValue, false);
        toggle.onToggle = onToggle;
        return toggle;
    }

    public static REPOInputField CreateREPOInputField(string text, Action<string> onValueChanged, Transform parent, Vector2 localPosition,
        bool selectVariantReplacingValue, string placeholder, string defaultValue)
    {
        REPOInputField field = Create<REPOInputField>("Input Field", text, parent, localPosition, new Vector2(300, 40));
        field.inputStringSystem = field.gameObject.AddComponent<REPOInputStringSystem>();
        field.inputStringSystem.valueTMP = AddText(field.transform, "Value", "");
        field.inputStringSystem.onValueChanged = onValueChanged;
        field.inputStringSystem.placeholder = placeholder;
        field.inputStringSystem.SetValue(defaultValue ?? "", false);
        return field;
    }

    public static REPOSlider CreateREPOSlider(string text, string description, Action<string> onOptionChanged, Transform parent,
        string[] stringOptions, string defaultOption, Vector2 localPosition)
    {
        REPOSlider slider = CreateSlider(text, description, parent, localPosition);
        slider.stringOptions = stringOptions;
        slider.min = 0;
        slider.max = Math.Max(0, stringOptions.Length - 1);
        slider.SetValue(Math.Max(0, Array.IndexOf(stringOptions, defaultOption)), false);
        slider.onOptionChanged = onOptionChanged;
        return slider;
    }

    public static REPOSlider CreateREPOSlider(string text, string description, Action<float> onValueChanged, Transform parent,
        Vector2 localPosition, float min, float max, int precision, float defaultValue)
    {
        REPOSlider slider = CreateSlider(text, description, parent, localPosition);
        slider.min = min;
        slider.max = max;
        slider.precision = precision;
        slider.SetValue(defaultValue, false);
        slider.onValueChanged = onValueChanged;
        return slider;
    }

    public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide, bool shadePageBehindPopup,
        bool shouldCachePage, float offset)
    {
        GameObject pageObject = new("Menu Page - " + headerText, typeof(RectTransform));
        pageObject.SetActive(false);
        Transform root = MenuManager.instance != null ? MenuManager.instance.transform : null;
        pageObject.transform.SetParent(root, false);
        pageObject.transform.localPosition = new Vector3(presetSide == REPOPopupPage.PresetSide.Left ? -300 + offset : 300 + offset, 0, 0);
        REPOPopupPage page = pageObject.AddComponent<REPOPopupPage>();
        page.menuPage = pageObject.AddComponent<MenuPage>();
        AddText(pageObject.transform, "Header", headerText);
        // The real MenuLib popup page scrolls its content, but here the scroll content is a plain
        // child object with no scrolling or clipping, and elements are only placed in a column
        // under it.
        GameObject content = new("Scroll View Content", typeof(RectTransform));
        content.transform.SetParent(pageObject.transform, false);
        page.scrollContent = (RectTransform)content.transform;
        return page;
    }

    private static REPOSlider CreateSlider(string text, string description, Transform parent, Vector2 localPosition)
    {
        REPOSlider slider = Create<REPOSlider>("Slider", text, parent, localPosition, new Vector2(300, 50));
        AddText(slider.transform, "Description", description);
        slider.valueTMP = AddText(slider.transform, "Value", "");
        return slider;
    }

    private static T Create<T>(string kind, string text, Transform parent, Vector2 localPosition, Vector2 size) where T : REPOElement
    {
        GameObject elementObject = new($"{kind} - {text}", typeof(RectTransform));
        elementObject.transform.SetParent(parent, false);
        T element = elementObject.AddComponent<T>();
        element.rectTransform = (RectTransform)elementObject.transform;
        element.rectTransform.sizeDelta = size;
        element.rectTransform.localPosition = new Vector3(localPosition.x, localPosition.y, 0);
        element.labelTMP = AddText(elementObject.transform, "Label", text);
        return element;
    }

    internal static TextMeshProUGUI AddText(Transform parent, string name, string text)
    {
        GameObject textObject = new(name, typeof(RectTransform));
        textObject.transform.SetParent(parent, false);
        TextMeshProUGUI tmp = textObject.AddComponent<TextMeshProUGUI>();
        tmp.text = text;
        tmp.fontSize = 20;
        return tmp;
    }
}
