/*
 * Creates a persistent chat canvas that normally draws as a screen-space overlay. When the
 * "GameFilter" look is configured and the game's HUD overlay camera is active, it moves into world
 * space just in front of that camera. LateUpdate reconfigures only when the chosen camera or
 * filtered state changes, and then asks the chat window to reposition. MouseFraction gives the
 * mouse position as a fraction of whichever surface the chat currently occupies.
 */
namespace TwitchChat.Integration
{
    using UnityEngine;
    using UnityEngine.UI;

    internal sealed class ChatCanvas : MonoBehaviour
    {
        /// <summary>
        /// Overlay canvases with a lower sorting order draw beneath this one.
        /// </summary>
        private const int SortingOrder = 100;
        private const float ReferenceWidth = 1920f;
        private const float ReferenceHeight = 1080f;
        private const float HudCameraDistance = 0.01f;

        /// <summary>
        /// Set by Create and read statically by MouseFraction; null until Create runs.
        /// </summary>
        private static ChatCanvas instance;

        private Canvas canvas;
        private RectTransform rect;
        private Camera hudCamera;
        private bool isFiltered;

        /// <summary>
        /// The Canvas is added before ChatCanvas, turning the transform into a RectTransform, so
        /// Awake (which runs during AddComponent on this active object) finds both components.
        /// </summary>
        internal static Canvas Create()
        {
            var go = new GameObject("TwitchChatCanvas");
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(ReferenceWidth, ReferenceHeight);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            instance = go.AddComponent<ChatCanvas>();
            // The canvas survives scene loads, so Create is needed only once.
            DontDestroyOnLoad(go);
            return canvas;
        }

        // While the canvas follows the HUD camera, the fraction is taken within the overlay
        // image's bounds instead of the whole screen.
        internal static Vector2 MouseFraction()
        {
            var mouse = (Vector2)Input.mousePosition;
            if (instance == null || !instance.isFiltered || RenderTextureMain.instance == null)
            {
                // A plain screen fraction; for example, mouse (960, 540) on a 1920x1080 screen
                // gives (0.5, 0.5).
                return new Vector2(mouse.x / Screen.width, mouse.y / Screen.height);
            }
            var corners = new Vector3[4];
            // Corner 0 is bottom-left and corner 2 is top-right; InverseLerp clamps, so a mouse
            // outside the image yields 0 or 1 on that axis.
            RenderTextureMain.instance.overlayRawImage.rectTransform.GetWorldCorners(corners);
            return new Vector2(
                Mathf.InverseLerp(corners[0].x, corners[2].x, mouse.x),
                Mathf.InverseLerp(corners[0].y, corners[2].y, mouse.y));
        }

        private void Awake()
        {
            canvas = GetComponent<Canvas>();
            rect = GetComponent<RectTransform>();
        }

        private void LateUpdate()
        {
            // Null unless the look is GameFilter and the overlay camera exists and is active.
            var camera = ConfigManager.Look == ConfigManager.ChatLook.GameFilter ? FindHudCamera() : null;
            // Also reapplies when the filtered flag disagrees with the camera, keeping the two in
            // step.
            if (camera != hudCamera || (camera != null) != isFiltered)
            {
                Apply(camera);
            }
        }

        private static Camera FindHudCamera()
        {
            if (CameraOverlay.instance == null || HUDCanvas.instance == null)
            {
                return null;
            }
            var camera = CameraOverlay.instance.overlayCamera;
            return camera != null && camera.isActiveAndEnabled ? camera : null;
        }

        private void Apply(Camera camera)
        {
            hudCamera = camera;
            isFiltered = camera != null;
            if (isFiltered)
            {
                AttachTo(camera);
            }
            else
            {
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            }
            // The canvas coordinate space changed, so the chat window position is recomputed.
            if (Plugin.Instance != null && Plugin.Instance.chatWindow != null)
            {
                Plugin.Instance.chatWindow.UpdateWindowPosition();
            }
        }

        private void AttachTo(Camera camera)
        {
            canvas.renderMode = RenderMode.WorldSpace;
            // Takes the HUD canvas's layer, putting the chat on the same layer as the HUD it
            // overlays.
            gameObject.layer = HUDCanvas.instance.gameObject.layer;
            // Size the canvas from the camera's orthographic viewport.
            var viewportHeight = camera.orthographicSize * 2f;
            var viewportWidth = viewportHeight * camera.aspect;
            // For orthographicSize 5 and aspect 16/9, height 10 and width 17.78 give 0.00926 units
            // per reference pixel, so sizeDelta becomes 1920 by 1080 and the canvas exactly fills
            // the view.
            var pixelsPerUnit = viewportWidth / ReferenceWidth;
            rect.sizeDelta = new Vector2(ReferenceWidth, viewportHeight / pixelsPerUnit);
            rect.localScale = new Vector3(pixelsPerUnit, pixelsPerUnit, pixelsPerUnit);
            // Placed just beyond the near clip plane and facing the camera's direction, so it sits
            // inside the view in front of other content.
            rect.SetPositionAndRotation(
                camera.transform.position + camera.transform.forward * (camera.nearClipPlane + HudCameraDistance),
                camera.transform.rotation);
        }
    }
}
