// Stand-in for MenuLib's element components (MenuLib.MonoBehaviors): buttons, labels, toggles, sliders, input fields
// and popup pages that hold their state, show it in TextMeshProUGUI texts and run their callbacks.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace MenuLib.MonoBehaviors;

public class REPOElement : MonoBehaviour
{
    public RectTransform rectTransform;
    public TextMeshProUGUI labelTMP;
}

public class REPOButton : REPOElement
{
    public MenuButton menuButton;
    public Action onClick;
    private Vector2? buttonSize;

    // When set, the button's size is this instead of its label's.
    public Vector2? overrideButtonSize
    {
        get => buttonSize;
        set
        {
            buttonSize = value;
            rectTransform.sizeDelta = value ?? GetLabelSize();
        }
    }

    // A plain estimate: half the font size per visible character, one line high.
    public Vector2 GetLabelSize()
    {
        string visible = Regex.Replace(labelTMP.text ?? "", "<[^>]*>", "");
        return new Vector2(visible.Length * labelTMP.fontSize * 0.5f, labelTMP.fontSize * 1.25f);
    }
}

public class REPOLabel : REPOElement
{
}

public class REPOToggle : REPOElement
{
    public bool state;
    public string leftButtonText;
    public string rightButtonText;
    public Action<bool> onToggle;
    public TextMeshProUGUI valueTMP;

    // The left button means true, the right one false.
    public void SetState(bool value, bool invokeCallback = true)
    {
        state = value;
        valueTMP.text = value ? leftButtonText : rightButtonText;
        if (invokeCallback)
        {
            onToggle?.Invoke(value);
        }
    }
}

public class REPOSlider : REPOElement
{
    // Set for an option slider, whose value is the option's index.
    public string[] stringOptions;
    public float value;
    public float min;
    public float max;
    public int precision;
    public Action<string> onOptionChanged;
    public Action<float> onValueChanged;
    public TextMeshProUGUI valueTMP;

    public string currentOption => stringOptions != null && stringOptions.Length > 0 ? stringOptions[(int)value] : null;

    public void SetValue(float newValue, bool invokeCallback = true)
    {
        int decimals = stringOptions != null ? 0 : Math.Max(0, Math.Min(precision, 15));
        value = (float)Math.Round(Math.Max(min, Math.Min(max, newValue)), decimals, MidpointRounding.AwayFromZero);
        valueTMP.text = stringOptions != null ? currentOption ?? "" : value.ToString("F" + decimals, CultureInfo.InvariantCulture);
        if (!invokeCallback)
        {
            return;
        }
        if (stringOptions != null)
        {
            onOptionChanged?.Invoke(currentOption);
        }
        else
        {
            onValueChanged?.Invoke(value);
        }
    }

    // Picks an option by its text (case-insensitive); false when the slider has no such option.
    public bool SetOption(string option)
    {
        int index = stringOptions == null ? -1 : Array.FindIndex(stringOptions, o => string.Equals(o, option, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            SetValue(index);
        }
        return index >= 0;
    }
}

public class REPOInputField : REPOElement
{
    public REPOInputStringSystem inputStringSystem;
}

public class REPOInputStringSystem : MonoBehaviour
{
    public bool isFocused;
    public string currentValue = "";
    public string placeholder;
    public Action<string> onValueChanged;
    public TextMeshProUGUI valueTMP;

    public void SetFocus(bool focused) => isFocused = focused;

    public void SetValue(string newValue, bool invokeCallback = true)
    {
        currentValue = newValue ?? "";
        valueTMP.text = currentValue.Length > 0 ? currentValue : placeholder;
        if (invokeCallback)
        {
            onValueChanged?.Invoke(currentValue);
        }
    }
}

public class REPOPopupPage : MonoBehaviour
{
    public enum PresetSide
    {
        Left,
    }

    public MenuPage menuPage;
    public RectTransform scrollContent;
    // How far down the scroll view's column is filled.
    public float scrollHeight;

    public void OpenPage(bool openOnTop)
    {
        gameObject.SetActive(true);
        if (MenuManager.instance != null)
        {
            MenuManager.instance.PageAdd(menuPage);
        }
    }

    public void ClosePage(bool closePagesAddedOnTop)
    {
        if (MenuManager.instance != null)
        {
            MenuManager.instance.PageRemove(menuPage);
        }
        gameObject.SetActive(false);
    }

    public void AddElement(BuilderDelegate builderDelegate) => builderDelegate(transform);

    // Elements are stacked top-down in a column, each below the previous one plus the paddings.
    public void AddElementToScrollView(ScrollViewBuilderDelegate scrollViewBuilderDelegate, float topPadding = 0, float bottomPadding = 0)
    {
        RectTransform element = scrollViewBuilderDelegate(scrollContent);
        if (element == null)
        {
            return;
        }
        scrollHeight += topPadding;
        element.localPosition = new Vector3(element.localPosition.x, -scrollHeight, 0);
        scrollHeight += element.sizeDelta.y * element.localScale.y + bottomPadding;
    }
}
