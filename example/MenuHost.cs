// Plays the game's menu part of the host: builds the MenuManager in every scene, opens the Settings page
// and works menu elements found by their label (the `settings` and `ui …` commands).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

namespace TwitchChat.Example;

internal static class MenuHost
{
    /// <summary>
    /// Builds the same overlay canvas holding a MenuManager whatever the scene is.
    /// </summary>
    public static void BuildScene(string name)
    {
        GameObject canvasObject = new("Menu Canvas", typeof(RectTransform));
        canvasObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        canvasObject.AddComponent<MenuManager>();
    }

    /// <summary>
    /// Returns false only for commands other than settings and ui, so Program tries its next
    /// handler. The ui actions are `ui click LABEL`, `ui toggle LABEL`, `ui pick LABEL OPTION`, `ui
    /// slide LABEL NUMBER` and `ui type LABEL TEXT`.
    /// </summary>
    public static bool Handle(string command, string rest)
    {
        if (command == "settings")
        {
            if (MenuManager.instance == null)
            {
                Console.WriteLine("settings: no menu in this scene");
            }
            else
            {
                MenuManager.instance.PageOpenSettings();
            }
            return true;
        }
        if (command != "ui")
        {
            return false;
        }
        // Splits into at most two parts, the action and the rest. For example `pick "Chat mode"
        // Off` gives action pick and target `"Chat mode" Off`. A null rest gives an empty action,
        // which ends in the unknown-action message.
        string[] parts = (rest ?? "").Trim().Split(' ', 2);
        string target = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0])
        {
            case "click":
                Work(target, false, Candidates<MenuButton>(b => b.GetComponentInChildren<TextMeshProUGUI>()), (b, _) => b.onClick?.Invoke());
                break;
            case "toggle":
                Work(target, false, Candidates<REPOToggle>(t => t.labelTMP), (t, _) => t.SetState(!t.state));
                break;
            case "pick":
                // Only sliders with stringOptions are offered to pick, and only those without to
                // slide. A picker and a numeric slider can therefore share a label without the
                // wrong one being worked.
                Work(target, true, Candidates<REPOSlider>(s => s.stringOptions != null ? s.labelTMP : null), (s, option) =>
                {
                    if (!s.SetOption(option))
                    {
                        Console.WriteLine($"ui: no option {option}");
                    }
                });
                break;
            case "slide":
                Work(target, true, Candidates<REPOSlider>(s => s.stringOptions == null ? s.labelTMP : null), (s, value) =>
                {
                    // Invariant culture, so `0.5` parses the same on any machine locale.
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                    {
                        s.SetValue(number);
                    }
                    else
                    {
                        Console.WriteLine($"ui: not a number {value}");
                    }
                });
                break;
            case "type":
                // allowEmpty also tries the whole target as the label with an empty text, so `ui
                // type Channel` clears that field.
                Work(target, true, Candidates<REPOInputField>(f => f.labelTMP), (f, text) => Type(f.inputStringSystem, text), allowEmpty: true);
                break;
            default:
                Console.WriteLine($"ui: unknown action {parts[0]}");
                break;
        }
        return true;
    }

    // Focus, type one character a frame, then leave the field, so code polling the focus sees each step.
    private static void Type(REPOInputStringSystem input, string text)
    {
        input.SetFocus(true);
        Frame();
        // The old value is cleared only after focus is gained. The text is then rebuilt one
        // character per frame: `hi` sets h, then hi. This takes 3 + length frames in all.
        input.SetValue("");
        Frame();
        foreach (char c in text)
        {
            input.SetValue(input.currentValue + c);
            Frame();
        }
        input.SetFocus(false);
        Frame();
    }

    /// <summary>
    /// One engine frame, then 1000/60 = 16 ms (integer division) of real time.
    /// </summary>
    private static void Frame()
    {
        EngineHost.RunFrame();
        Thread.Sleep(1000 / 60);
    }

    // Active elements of a kind with their label text (tags stripped) and the priority of the page they sit on.
    private static List<(T Element, string Label, int Priority)> Candidates<T>(Func<T, TextMeshProUGUI> label) where T : Component
    {
        List<(T, string, int)> found = new();
        foreach (T element in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
        {
            TextMeshProUGUI text = label(element);
            // The selector gives null for elements a caller wants left out, such as the wrong kind
            // of slider. element != null uses Unity's overload, so destroyed objects drop out too.
            if (element != null && element.gameObject.activeInHierarchy && text != null)
            {
                MenuPage page = element.GetComponentInParent<MenuPage>();
                // Rich-text tags are removed, so `<b>Volume</b>` matches Volume. An element on no
                // MenuPage gets int.MinValue, so any element on a page outranks it.
                found.Add((element, Regex.Replace(text.text ?? "", "<[^>]*>", "").Trim(), page != null ? page.interactionPriority : int.MinValue));
            }
        }
        return found;
    }

    // Splits "LABEL ARG" at the longest label that matches (quotes allowed), exact labels before label prefixes;
    // among matches the element on the page with the highest priority wins.
    private static void Work<T>(string target, bool hasArgument, List<(T Element, string Label, int Priority)> candidates,
        Action<T, string> action, bool allowEmpty = false)
    {
        List<(string Label, string Argument)> splits = new();
        // A quoted label needs its closing quote. `"Chat mode" Off` gives label Chat mode and
        // argument Off, and quotes around the argument are trimmed too. An unclosed quote falls
        // through to word splitting.
        if (target.StartsWith("\"") && target.IndexOf('"', 1) > 0)
        {
            int end = target.IndexOf('"', 1);
            splits.Add((target.Substring(1, end - 1), target.Substring(end + 1).Trim().Trim('"')));
        }
        else if (!hasArgument)
        {
            splits.Add((target, ""));
        }
        else
        {
            string[] words = target.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The longest label is tried first. With an argument, `Chat mode Off` tries (Chat
            // mode, Off), then (Chat, mode Off). allowEmpty first adds (Chat mode Off, empty). A
            // one-word target with a required argument gives no split and so no match.
            for (int i = allowEmpty ? words.Length : words.Length - 1; i >= 1; i--)
            {
                splits.Add((string.Join(" ", words.Take(i)), string.Join(" ", words.Skip(i))));
            }
        }
        // Every split is tried as an exact label before any is tried as a prefix, so an exact
        // short label beats a prefix of a longer one. An empty label never prefix-matches, since
        // every label starts with it.
        foreach (bool exact in new[] { true, false })
        {
            foreach ((string label, string argument) in splits)
            {
                // OrderByDescending is stable, so among equal priorities the first candidate found
                // wins.
                var match = candidates
                    .Where(c => exact ? c.Label.Equals(label, StringComparison.OrdinalIgnoreCase)
                        : label.Length > 0 && c.Label.StartsWith(label, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(c => c.Priority)
                    .FirstOrDefault();
                // With no candidate, FirstOrDefault gives the default tuple, whose Element is
                // null.
                if (match.Element != null)
                {
                    action(match.Element, argument);
                    return;
                }
            }
        }
        // With exactly one split the label tried is named; otherwise the whole target is.
        Console.WriteLine($"ui: no element {(splits.Count == 1 ? splits[0].Label : target)}");
    }
}
