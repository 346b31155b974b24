using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TwitchChat.Rendering.UI;

/// <summary>
/// Picks the font that draws the chat's characters.
///
/// A character missing from the default font asset is drawn from the game's own
/// fallback fonts. Those are copied at a fixed sampling size onto fresh dynamic
/// atlases and added to the default asset's fallback table.
/// </summary>
internal static class ChatFont {
    private const int SamplingPointSize = 45;
    private const int AtlasPadding = 5;
    private const int AtlasSize = 1024;

    private const int ColorRenderMode = 69652;
    private const int ColorHintedRenderMode = 69656;

    /// <summary>
    /// Together these flags make Initialize idempotent: no second subscription, and no second set
    /// of copies.
    /// </summary>
    private static bool _waitingForGameFonts;
    private static bool _fallbacksAdded;

    /// <summary>Call before any chat text is sized or rendered.</summary>
    public static void Initialize() {
        if (_fallbacksAdded || _waitingForGameFonts) {
            return;
        }

        if (TryAddGameFallbacks()) {
            return;
        }

        // The game's fonts may not be loaded yet; try again on each scene load.
        _waitingForGameFonts = true;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    public static bool CanDraw(int codePoint) {
        TMP_FontAsset font = TMP_Settings.defaultFontAsset;
        // The true argument includes the fallback tables. Characters that exist only in the copied
        // game fonts count as drawable only after TryAddGameFallbacks has succeeded.
        return font != null
               && TMP_FontAssetUtilities.GetCharacterFromFontAsset((uint)codePoint, font, true, FontStyles.Normal, FontWeight.Regular, out _) != null;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
        // Stays subscribed until at least one copy has been added.
        if (!TryAddGameFallbacks()) {
            return;
        }

        SceneManager.sceneLoaded -= OnSceneLoaded;
        _waitingForGameFonts = false;
    }

    private static bool TryAddGameFallbacks() {
        TMP_FontAsset chatFont = TMP_Settings.defaultFontAsset;
        if (chatFont == null) {
            return false;
        }

        // Only fonts listed in other assets' fallback tables are gathered, not those assets
        // themselves. Distinct drops a font listed by several assets. Fonts without a source file
        // cannot be re-sampled, and colour render modes are left out.
        List<TMP_FontAsset> additions = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
            .Where(font => font != chatFont && font.fallbackFontAssetTable != null)
            .SelectMany(font => font.fallbackFontAssetTable)
            .Where(font => font != null && font.sourceFontFile != null && !IsColorFont(font))
            .Distinct()
            .Select(CopyAtFullSize)
            .Where(copy => copy != null)
            .ToList();

        // No usable copies counts as failure, so the scene-load retry stays subscribed.
        if (additions.Count == 0) {
            return false;
        }

        // Appended after any existing entries, so the chat font's own fallbacks are still searched
        // first.
        chatFont.fallbackFontAssetTable ??= new List<TMP_FontAsset>();
        chatFont.fallbackFontAssetTable.AddRange(additions);
        _fallbacksAdded = true;
        return true;
    }

    /// <summary>
    /// A second font asset on the game font's source file at the sampling size,
    /// keeping the game font's render mode and normal weight.
    /// </summary>
    private static TMP_FontAsset CopyAtFullSize(TMP_FontAsset gameFont) {
        TMP_FontAsset copy = TMP_FontAsset.CreateFontAsset(
            gameFont.sourceFontFile,
            SamplingPointSize,
            AtlasPadding,
            gameFont.atlasRenderMode,
            AtlasSize,
            AtlasSize,
            AtlasPopulationMode.Dynamic
        );
        if (copy == null) {
            return null;
        }

        copy.name = gameFont.name + " (chat)";

        copy.normalStyle = gameFont.normalStyle;
        copy.material.SetFloat(ShaderUtilities.ID_WeightNormal, gameFont.normalStyle);
        return copy;
    }

    private static bool IsColorFont(TMP_FontAsset font) => (int)font.atlasRenderMode is ColorRenderMode or ColorHintedRenderMode;
}
