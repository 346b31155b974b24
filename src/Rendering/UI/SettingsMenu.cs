/*
 * Builds and runs an in-game settings popup for the Twitch chat overlay. Initialize puts an entry
 * button into the game's Settings page and subscribes to connection-state changes, and Update
 * polls input frame by frame. View rebuilds the popup from scratch: each Add* method appends
 * scroll-view elements that read their starting value from ConfigManager and write changes
 * straight back to it. Close tears the popup down and drops any pending key capture. Static fields
 * carry state between frames: the open page, the status label, the channel field's focus tracking,
 * and the key-capture state shared by the binding buttons' click handlers and
 * HandleKeyBindingSelection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using MenuLib;
using MenuLib.MonoBehaviors;
using TMPro;
using TwitchChat.Commands.Game;
using TwitchChat.Integration;
using TwitchChatAPI;
using UnityEngine;
using UnityEngine.UI;
using ConnectionState = TwitchChatAPI.Enums.ConnectionState;

namespace TwitchChat.Rendering.UI;

internal static class SettingsMenu
{
  /// <summary>
  /// Measured in seconds against unscaled time. A settings-key press within 0.2 seconds of the last
  /// accepted one is ignored.
  /// </summary>
  private const float KEY_PRESS_COOLDOWN = 0.2f;
  /// <summary>
  /// Keys that can't become a binding. If only these are pressed during capture, it keeps waiting.
  /// Mouse buttons are listed so a click isn't captured as the new key.
  /// </summary>
  private static readonly List<KeyCode> DISALLOWED_BINDINGS = [KeyCode.Escape, KeyCode.Return, KeyCode.Space, KeyCode.Tab, KeyCode.Mouse0, KeyCode.Mouse1];
  /// <summary>
  /// The button is created here first, and only the success path in AddSettingsButton moves it.
  /// </summary>
  private static readonly Vector2 FallbackButtonPosition = new(225, 252);

  /// <summary>
  /// Non-null exactly while the popup is open, which is how the settings key decides between View
  /// and Close.
  /// </summary>
  private static REPOPopupPage? pageInstance;
  /// <summary>
  /// Assigned when the connection section is built; HandleConnectionStateChanged skips updating
  /// while it is null.
  /// </summary>
  private static REPOLabel? connectionStatusLabel;
  private static REPOInputField? channelNameInputField;
  /// <summary>
  /// These three fields let HandleChannelField notice the frame the field loses focus and compare
  /// the text from before the edit with what was typed.
  /// </summary>
  private static bool channelFieldWasFocused;
  private static string channelFieldTextAtFocus;
  private static string channelFieldText;
  /// <summary>
  /// Unscaled time of the last accepted settings-key press, compared against KEY_PRESS_COOLDOWN.
  /// </summary>
  private static float lastKeyPressTime;
  /// <summary>
  /// While true, keyToSet and activatedButton hold the binding being captured and the button whose
  /// label shows the prompt.
  /// </summary>
  private static bool isSelectingKey;
  private static ConfigEntry<KeyCode>? keyToSet;
  private static REPOButton? activatedButton;
  /// <summary>
  /// Set when the manual-position key is pressed, and cleared by a left click or by an error while
  /// positioning.
  /// </summary>
  public static bool IsSelectingManualModePosition { get; private set; }


  internal static void Initialize()
  {
    // AddSettingsButton runs whenever the game builds its Settings page. The handler keeps the
    // status label current while the popup is open.
    MenuAPI.AddElementToSettingsMenu(AddSettingsButton);
    API.OnConnectionStateChanged += HandleConnectionStateChanged;
  }

  // Docked directly below the game's Language button; the Back button shifts
  // down a notch so nothing overlaps.
  private static void AddSettingsButton(Transform page)
  {
    // The fallback keeps the button reachable if the layout isn't found.
    REPOButton button = MenuAPI.CreateREPOButton("Twitch Overlay", View, page, FallbackButtonPosition);

    // Looked up by their names in the game's hierarchy. If any one is missing, the new button
    // stays at FallbackButtonPosition and the navigation is left untouched.
    MenuButton? gamepadButton = page.Find("Menu Button - Gamepad")?.GetComponent<MenuButton>();
    MenuButton? languageButton = page.Find("Menu Button - Language")?.GetComponent<MenuButton>();
    MenuButton? backButton = page.Find("Menu Button - Back")?.GetComponent<MenuButton>();
    if (gamepadButton == null || languageButton == null || backButton == null)
    {
      LogManagerWrapper.LogWarning("The game's Settings buttons have changed, so the Twitch button can't join their column.");
      return;
    }

    // The column's pitch could change, so the step is measured rather
    // than hardcoded.
    Vector3 step = gamepadButton.transform.localPosition - languageButton.transform.localPosition;
    // The new button goes one step below Language and Back one step below that. For example, with
    // Gamepad at y=0 and Language at y=-40, step is (0,40,0), so the button lands at -80 and Back
    // at -120.
    button.rectTransform.localPosition = languageButton.transform.localPosition - step;
    backButton.transform.localPosition = button.rectTransform.localPosition - step;
    // Keep "back"'s remembered position in step with its move.
    backButton.originalButtonPosition = backButton.transform.localPosition;

    // Size the caption like the game's own.
    TextMeshProUGUI reference = languageButton.GetComponentInChildren<TextMeshProUGUI>();
    // Copying the auto-size limits as well as the size keeps the caption's scaling the same as the
    // game's own buttons.
    button.labelTMP.enableAutoSizing = reference.enableAutoSizing;
    button.labelTMP.fontSizeMin = reference.fontSizeMin;
    button.labelTMP.fontSizeMax = reference.fontSizeMax;
    button.labelTMP.fontSize = reference.fontSize;

    // "language" under "gamepad", us under it, and "back" under us.
    LinkNavigation(languageButton, button.menuButton, backButton);
  }

  /// <summary>
  /// Navigation is a struct, so every change is made on a local copy and written back; editing the
  /// property directly would have no effect.
  /// </summary>
  private static void LinkNavigation(MenuButton above, MenuButton inserted, MenuButton below)
  {
    Navigation aboveNavigation = above.menuSelectableElement.navigation; // this is a copy
    // The inserted button starts from a copy of the upper button's navigation, inheriting its mode
    // and any left/right targets, and then gets its own up and down links.
    Navigation modified = aboveNavigation;
    aboveNavigation.selectOnDown = inserted.menuSelectableElement;
    above.menuSelectableElement.navigation = aboveNavigation;

    modified.selectOnUp = above.menuSelectableElement;
    modified.selectOnDown = below.menuSelectableElement;
    inserted.menuSelectableElement.navigation = modified;

    Navigation belowNavigation = below.menuSelectableElement.navigation;
    belowNavigation.selectOnUp = inserted.menuSelectableElement;
    below.menuSelectableElement.navigation = belowNavigation;
  }

  /// <summary>
  /// Update runs these steps in order. A level check can close the popup first. The channel field
  /// is polled before the capture early-return, so leaving the field still commits during key
  /// capture. While a key is being captured, the settings key and manual positioning are skipped so
  /// that key press only sets the binding. An exception logs only its message and skips the rest of
  /// that frame.
  /// </summary>
  internal static void Update()
  {
    try
    {
      HandleLevelState();
      HandleChannelField();

      if (isSelectingKey)
      {
        HandleKeyBindingSelection();
        return;
      }

      HandleSettingsMenuKeyPress();
      HandleManualPositioning();
    }
    catch (Exception ex)
    {
      LogManagerWrapper.LogError(ex.Message);
    }
  }

  private static void HandleSettingsMenuKeyPress()
  {
    float currentTime = Time.unscaledTime;

    // GetKeyDown fires once per press; the cooldown adds a guard on top of that against rapid
    // repeats.
    if (Input.GetKeyDown(ConfigManager.SettingsMenuKey) && currentTime - lastKeyPressTime > KEY_PRESS_COOLDOWN)
    {
      lastKeyPressTime = currentTime;
      if (pageInstance == null)
      {
        View();
      }
      else
      {
        Close();
      }
    }
  }

  /// <summary>
  /// Close the settings menu when the local map tool is opened in a level.
  /// </summary>
  private static void HandleLevelState()
  {
    // The map-tool check only happens while the popup is open and a level is loaded.
    if (pageInstance != null && StateUtil.IsInLevel() && StateUtil.HasLocalMapToolActive())
    {
      Close();
    }
  }

  private static void HandleManualPositioning()
  {
    // The key switches the preset to Manual at once and starts follow-the-mouse mode. The labels
    // refresh so the window shows the new mode.
    if (Input.GetKeyDown(ConfigManager.ManualPositionKey))
    {
      IsSelectingManualModePosition = true;
      ConfigManager.Preset = ConfigManager.PositionPreset.Manual;

      if (Plugin.Instance.chatWindow != null)
      {
        Plugin.Instance.chatWindow.UpdateLabels();
      }
    }

    if (IsSelectingManualModePosition)
    {
      try
      {
        ChatWindow? window = Plugin.Instance.chatWindow;
        if (window != null)
        {
          // Every frame, the position is computed from the mouse and applied. The click check
          // comes afterwards, so a left click freezes the window at the position just computed.
          ConfigManager.ManualPosition = window.CalculateManualPosition(ChatCanvas.MouseFraction());
          window.UpdateWindowPosition();

          if (Input.GetMouseButtonDown(0))
          {
            IsSelectingManualModePosition = false;
            window.UpdateLabels();
          }
        }
      }
      catch (Exception ex)
      {
        LogManagerWrapper.LogError($"Error during manual positioning: {ex.Message}");
        // Leaving the mode stops the same error from being logged every frame.
        IsSelectingManualModePosition = false;
      }
    }
  }


  private static void HandleKeyBindingSelection()
  {
    // anyKeyDown is a quick early exit before scanning every KeyCode value.
    if (!Input.anyKeyDown)
    {
      return;
    }

    // The first pressed key that is allowed wins. Writing it to the ConfigEntry's Value changes
    // the binding, and the loop stops after one assignment.
    foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
    {
      if (Input.GetKeyDown(key) && !DISALLOWED_BINDINGS.Contains(key))
      {
        keyToSet!.Value = key;

        activatedButton!.labelTMP.text = $"{keyToSet.Definition.Key}: {key}";
        isSelectingKey = false;
        keyToSet = null;
        activatedButton = null;
        break;
      }
    }
  }

  private static void Close()
  {
    // An immediate return when nothing is open lets View call Close unconditionally.
    if (pageInstance == null)
      return;

    MenuManager.instance.PageRemove(pageInstance.menuPage);
    // When the page is closed the REPOELements inside the page are not removed in-game.
    UnityEngine.Object.Destroy(pageInstance.menuPage.gameObject);
    pageInstance.ClosePage(true);
    pageInstance = null;
    // Capture state is cleared so that no key pressed after closing is bound through a button that
    // no longer exists.
    isSelectingKey = false;
    keyToSet = null;
    activatedButton = null;
  }

  private static void View()
  {
    // Closing first means every open builds a new page from current config values. The reset
    // button depends on this to show defaults.
    Close();

    REPOPopupPage page = CreateBasePage();

    AddTwitchConnectionSettings(page);
    AddTwitchWindowSettings(page);
    AddTwitchMessageSettings(page);
    AddChatDisplaySettings(page);
    AddChannelPointsSettings(page);
    AddCommandSettings(page);
    AddTwitchKeyBindingSettings(page);
    AddDebugSettings(page);

    pageInstance = page;
    // The priority is one above the highest open page so the popup takes input ahead of other
    // menus.
    page.menuPage.interactionPriority = MenuManager.instance.HighestOpenPriority() + 1;
    page.OpenPage(false);
  }

  private static REPOPopupPage CreateBasePage()
  {
    REPOPopupPage page = MenuAPI.CreateREPOPopupPage(
        "Twitch Chat Settings",
        REPOPopupPage.PresetSide.Left,
        shadePageBehindPopup: false,
        shouldCachePage: true,
        offset: 0
    );

    page.AddElement(parent =>
    {
      // The Back button sits outside the scroll view, so it stays in place while the settings
      // scroll.
      MenuAPI.CreateREPOButton("Back", Close, parent, new Vector2(66, 18));
    });

    page.AddElementToScrollView(parent =>
    {
      REPOButton resetButton = MenuAPI.CreateREPOButton("Reset to Default Settings", () =>
      {
        ConfigManager.ResetDefaultValues();
        // View is called again after the reset because every element reads its starting value only
        // when built, so only a rebuild shows the defaults.
        View();
      }, parent, new Vector2(38, 190));

      // The reset button's hit size and visual scale are both shrunk to 80% of the label's size.
      resetButton.overrideButtonSize = new Vector2(resetButton.GetLabelSize().x * 0.8f, resetButton.GetLabelSize().y * 0.8f);
      resetButton.rectTransform.localScale *= 0.8f;
      return resetButton.rectTransform;
    }, 0f, 0);

    return page;
  }

  private static void AddTwitchConnectionSettings(REPOPopupPage page)
  {
    page.AddElementToScrollView(parent =>
    {
      connectionStatusLabel = MenuAPI.CreateREPOLabel("Connection Status", parent, new Vector2(0, 150));
      connectionStatusLabel.labelTMP.fontSize = 14;
      connectionStatusLabel.labelTMP.fontStyle = FontStyles.Bold;
      // Called once here so the label shows the current state right away instead of waiting for
      // the next change event.
      HandleConnectionStateChanged(API.ConnectionState);
      return connectionStatusLabel.rectTransform;
    });

    page.AddElementToScrollView(parent =>
    {
      // No change callback is given; edits are committed by HandleChannelField when focus leaves
      // the field. The field starts with API.Channel.
      channelNameInputField = MenuAPI.CreateREPOInputField(
          "Channel", null, parent, new Vector2(0, 150),
          selectVariantReplacingValue: false, "<enter channel name>", API.Channel);

      return channelNameInputField.rectTransform;
    });

    page.AddElementToScrollView(parent =>
    {
      REPOToggle toggle = MenuAPI.CreateREPOToggle("Enabled",
          toggleState =>
          {
            // Turning the toggle on also forces the chat window visible. Turning it off leaves
            // window visibility as it was.
            if (toggleState)
            {
              ConfigManager.ChatWindowVisible = true;
            }
            TwitchConnection.SetEnabled(toggleState);

            if (Plugin.Instance.chatWindow != null)
            {
              Plugin.Instance.chatWindow.UpdateLabels();
            }
          },
      parent, new Vector2(0, 150), "ON", "OFF", TwitchConnection.IsEnabled);

      return toggle.rectTransform;
    });
  }

  // Commits what the field now reads. It's committed on defocus rather than on
  // every change, because reconnecting per keystroke would chase half typed names.
  private static void HandleChannelField()
  {
    // No field, or no input system, counts as unfocused. Example: the field holds "foo" when
    // focused and the user types "bar". The text is tracked every frame, and on the first
    // unfocused frame the trimmed "bar" differs from "foo", so ApplyChannel("bar") runs. Typing "
    // foo " commits nothing.
    REPOInputStringSystem? inputString = channelNameInputField != null ? channelNameInputField.inputStringSystem : null;
    bool focused = inputString != null && inputString.isFocused;

    if (focused && !channelFieldWasFocused)
    {
      channelFieldTextAtFocus = inputString!.currentValue;   // what the label held before the edit
    }

    if (focused)
    {
      channelFieldText = inputString!.currentValue;
    }
    else if (channelFieldWasFocused && Trim(channelFieldText) != Trim(channelFieldTextAtFocus))
    {
      ApplyChannel(channelFieldText);
    }

    // Saved last so the next frame can tell a focus gain from a focus loss.
    channelFieldWasFocused = focused;
  }

  /// <summary>
  /// Null becomes empty, so an unset value compares equal to blank text.
  /// </summary>
  private static string Trim(string text) => text?.Trim() ?? string.Empty;

  private static void ApplyChannel(string channelName)
  {
    channelName = Trim(channelName);

    // A name that is blank after trimming clears the channel instead of switching to it.
    if (channelName.Length == 0)
    {
      TwitchConnection.ClearChannel();
      return;
    }

    TwitchConnection.SwitchChannel(channelName);
  }

  private static void AddTwitchWindowSettings(REPOPopupPage page)
  {
    AddSectionHeader(page, "Window Settings", 90);

    AddPositionPresetDropdown(page);
    AddWindowSizeSettings(page);
    AddDisplayOptions(page);
  }

  private static void AddPositionPresetDropdown(REPOPopupPage page)
  {
    // The dictionary's insertion order is the order the slider steps through, and the same table
    // converts the chosen label back into a preset.
    Dictionary<string, ConfigManager.PositionPreset> positionPresets = new()
    {
      { "Top-right", ConfigManager.PositionPreset.TopRight },
      { "Top-left", ConfigManager.PositionPreset.TopLeft },
      { "Middle-right", ConfigManager.PositionPreset.MiddleRight },
      { "Middle-left", ConfigManager.PositionPreset.MiddleLeft },
      { "Bottom-right", ConfigManager.PositionPreset.BottomRight },
      { "Bottom-left", ConfigManager.PositionPreset.BottomLeft },
      { "Manual", ConfigManager.PositionPreset.Manual }
    };

    // When no preset matches, FirstOrDefault returns a default pair whose Key is null, and ?? then
    // falls back to "Top-right".
    string defaultOption = positionPresets.FirstOrDefault(p => p.Value == ConfigManager.Preset).Key ?? "Top-right";

    page.AddElementToScrollView(parent =>
    {
      REPOSlider slider = MenuAPI.CreateREPOSlider("Position Preset",
      $"Use [{ConfigManager.ManualPositionKey}] to manually position",
      s => ConfigManager.Preset = positionPresets[s], parent,
          [.. positionPresets.Keys], defaultOption, new Vector2(0, 270));

      return slider.rectTransform;
    });
  }

  private static void AddWindowSizeSettings(REPOPopupPage page)
  {
    // Width ranges from 160 to 800, height from 50 to 800, and opacity from 0 to 1 with two
    // decimals. Each slider starts at the current config value.
    AddSlider(page, "Width", f => ConfigManager.Width = f, 160, 800, ConfigManager.Width);
    AddSlider(page, "Height", f => ConfigManager.Height = f, 50, 800, ConfigManager.Height);
    AddSlider(page, "Background Opacity", f => ConfigManager.BackgroundOpacity = f, 0, 1, ConfigManager.BackgroundOpacity, decimalPlaces: 2);
  }

  private static void AddDisplayOptions(REPOPopupPage page)
  {
    page.AddElementToScrollView(parent =>
    {
      REPOToggle toggle = MenuAPI.CreateREPOToggle("Show Labels",
      b => ConfigManager.ShowLabels = b, parent,
      new Vector2(0, 90), "Enabled", "Disabled", ConfigManager.ShowLabels);

      return toggle.rectTransform;
    });

    // The labels map to ChatLook values in both directions: First finds the label for the current
    // look, and the callback looks up the value for the chosen label.
    Dictionary<string, ConfigManager.ChatLook> looks = new()
    {
      { "Sharp", ConfigManager.ChatLook.Sharp },
      { "Game Filter", ConfigManager.ChatLook.GameFilter },
    };

    page.AddElementToScrollView(parent =>
    {
      REPOSlider slider = MenuAPI.CreateREPOSlider("Visual Filter",
      "Game Filter matches the HUD",
      s => ConfigManager.Look = looks[s], parent,
      [.. looks.Keys], looks.First(l => l.Value == ConfigManager.Look).Key, new Vector2(0, 270));

      return slider.rectTransform;
    });
  }

  private static void AddTwitchMessageSettings(REPOPopupPage page)
  {
    AddSectionHeader(page, "Message Settings", 90);

    AddSlider(page, "Font Size", f => ConfigManager.FontSize = f, 6, 24, ConfigManager.FontSize);
    AddSlider(page, "Text Opacity", f => ConfigManager.Opacity = f, 0, 1, ConfigManager.Opacity, decimalPlaces: 2);

    AddMessageTTLDropdown(page);
  }

  private static void AddMessageTTLDropdown(REPOPopupPage page)
  {
    // Mathf.Approximately matches the stored float TTL against each option's value. If none
    // matches, the slider starts on "Disabled".
    string defaultTTLOption = ConfigManager.ttlOptions.FirstOrDefault(o => Mathf.Approximately(o.Value, ConfigManager.MessageTTL)).Key ?? "Disabled";

    page.AddElementToScrollView(parent =>
    {
      REPOSlider slider = MenuAPI.CreateREPOSlider("Message TTL",
          "Time before messages fade out",
          s => ConfigManager.MessageTTL = ConfigManager.ttlOptions[s], parent,
          [.. ConfigManager.ttlOptions.Keys], defaultTTLOption, new Vector2(0, 270));

      return slider.rectTransform;
    });
  }

  private static void AddChatDisplaySettings(REPOPopupPage page)
  {
    AddSectionHeader(page, "Chat Display", 90);

    // The chosen label is turned into a ChatDisplay value through this table. The description
    // shows the chat monitor key as bound when the page is built.
    Dictionary<string, ConfigManager.ChatDisplay> displays = new()
    {
      { "Screen", ConfigManager.ChatDisplay.Screen },
      { "Map", ConfigManager.ChatDisplay.Map },
      { "Screen and Map", ConfigManager.ChatDisplay.ScreenAndMap },
    };

    page.AddElementToScrollView(parent =>
    {
      REPOSlider slider = MenuAPI.CreateREPOSlider("Show Chat On",
          $"Map: hold [Tab], press [{ConfigManager.ChatMonitorKey}]",
          s => ConfigManager.Display = displays[s], parent,
          [.. displays.Keys], displays.First(d => d.Value == ConfigManager.Display).Key, new Vector2(0, 270));

      return slider.rectTransform;
    });
  }


  private static void AddChannelPointsSettings(REPOPopupPage page)
  {
    AddSectionHeader(page, "TTS", 90);

    // Each toggle starts from its stored flag and writes the new state straight back.
    AddToggle(page, "Channel Points Msg", b => ConfigManager.ChannelPointsTTS = b, ConfigManager.ChannelPointsTTS);
    AddToggle(page, "Subscribed Msg", b => ConfigManager.SubscriberTTS = b, ConfigManager.SubscriberTTS);
  }

  private static void AddTwitchKeyBindingSettings(REPOPopupPage page)
  {
    AddSectionHeader(page, "Key Bindings", 90);

    // The buttons appear in this order: settings menu, manual position, chat monitor.
    List<ConfigEntry<KeyCode>> bindings =
    [
      ConfigManager.SettingsMenuKeyConfig,
      ConfigManager.ManualPositionKeyConfig,
      ConfigManager.ChatMonitorKeyConfig,
    ];

    foreach (ConfigEntry<KeyCode> keyConfig in bindings)
    {
      AddKeyBindingButton(page, keyConfig);
    }
  }

  private static void AddKeyBindingButton(REPOPopupPage page, ConfigEntry<KeyCode> keyConfig)
  {
    page.AddElementToScrollView(parent =>
    {
      // The button is created with an empty action and its onClick is set afterwards, because the
      // handler must refer to the button itself.
      REPOButton element = MenuAPI.CreateREPOButton($"{keyConfig.Definition.Key}: {keyConfig.Value}", () => { }, parent, new Vector2(0, 150));
      element.onClick = () =>
      {
        // A click starts capture on this button. A click on any binding button while capture is
        // running cancels it and restores the label of the button that started capture, not
        // necessarily the one clicked.
        if (!isSelectingKey)
        {
          element.labelTMP.text = $"{keyConfig.Definition.Key}: Press any key...";
          keyToSet = keyConfig;
          activatedButton = element;
          isSelectingKey = true;
        }
        else
        {
          isSelectingKey = false;
          activatedButton!.labelTMP.text = $"{keyToSet!.Definition.Key}: {keyToSet.Value}";
          keyToSet = null;
          activatedButton = null;
        }
      };
      return element.rectTransform;
    });
  }

  private static void AddDebugSettings(REPOPopupPage page)
  {
    AddSectionHeader(page, "Debug Settings", 90);
    AddToggle(page, "Enable Logging", b => ConfigManager.EnableLogger = b, ConfigManager.EnableLogger);
  }


  private static void AddCommandSettings(REPOPopupPage page)
  {
    // Each option sets both flags, which covers all three meaningful combinations of enabled and
    // channel-points-only.
    Dictionary<string, Action> chatCommandOptions = new()
    {
      {
        "Disabled", () =>
        {
          ConfigManager.ChatCommandsEnabled = false;
          ConfigManager.RequireChannelPoints = false;
        }
      },
      {
        "From Channel Points", () =>
        {
          ConfigManager.ChatCommandsEnabled = true;
          ConfigManager.RequireChannelPoints = true;
        }
      },
      {
        "From All Messages", () =>
        {
          ConfigManager.ChatCommandsEnabled = true;
          ConfigManager.RequireChannelPoints = false;
        }
      }
    };

    // The starting label is derived from the two flags. When commands are disabled, the
    // channel-points flag doesn't affect the result.
    string defaultOption = chatCommandOptions.FirstOrDefault(o =>
        (o.Key == "From All Messages" && ConfigManager.ChatCommandsEnabled && !ConfigManager.RequireChannelPoints)
        || (o.Key == "From Channel Points" && ConfigManager.ChatCommandsEnabled && ConfigManager.RequireChannelPoints)
        || (o.Key == "Disabled" && !ConfigManager.ChatCommandsEnabled)).Key ?? "From All Messages";

    page.AddElementToScrollView(parent =>
    {
      // The slider stores no value itself; choosing a label runs that option's action.
      REPOSlider slider = MenuAPI.CreateREPOSlider("Chat Commands", "",
          s => chatCommandOptions[s].Invoke(), parent,
          [.. chatCommandOptions.Keys], defaultOption, new Vector2(0, 270));

      return slider.rectTransform;
    });
  }

  // --- UI Helper Methods ---
  private static void AddSectionHeader(REPOPopupPage page, string title, float yOffset)
  {
    page.AddElementToScrollView(parent =>
    {
      // Bold at size 14, the same style as the connection status label. yOffset sets the label's
      // vertical placement.
      REPOLabel label = MenuAPI.CreateREPOLabel(title, parent, new Vector2(0, yOffset));
      label.labelTMP.fontSize = 14;
      label.labelTMP.fontStyle = FontStyles.Bold;

      return label.rectTransform;
    });
  }

  private static void AddSlider(REPOPopupPage page, string label, Action<float> onValueChanged,
      float min, float max, float defaultValue, int decimalPlaces = 0)
  {
    page.AddElementToScrollView(parent =>
    {
      // With decimalPlaces left at 0, the slider is set to show and return whole numbers.
      REPOSlider slider = MenuAPI.CreateREPOSlider(label, "", onValueChanged, parent,
          new Vector2(0, 150), min, max, decimalPlaces, defaultValue);

      return slider.rectTransform;
    });
  }

  private static void AddToggle(REPOPopupPage page, string label, Action<bool> onValueChanged, bool defaultValue)
  {
    page.AddElementToScrollView(parent =>
    {
      // Toggles built here show "Enabled"/"Disabled" as their on/off captions.
      REPOToggle toggle = MenuAPI.CreateREPOToggle(label, onValueChanged, parent, new Vector2(0, 150), "Enabled", "Disabled", defaultValue);

      return toggle.rectTransform;
    }, 3f, 0);
  }


  private static void HandleConnectionStateChanged(ConnectionState connectionState)
  {
    // Events that arrive before the popup has been built are ignored; the label reads the current
    // state when it is created.
    if (connectionStatusLabel == null)
      return;

    // Connected shows in green and Error in red through TextMeshPro color tags. Any other state is
    // shown as plain text.
    string color = connectionState switch
    {
      ConnectionState.Connected => "#00FF00",
      ConnectionState.Error => "#FF0000",
      _ => string.Empty
    };
    string text = string.IsNullOrEmpty(color) ? connectionState.ToString() : $"<color={color}>{connectionState}</color>";

    connectionStatusLabel.labelTMP.text = "Connection Status:   " + text;
  }
}
