/*
 * Two checks on local game state: whether the local player's map tool is active, and whether a
 * level is running in the director's main state.
 */
namespace TwitchChat.Commands.Game
{
    internal static class StateUtil
    {
        internal static bool HasLocalMapToolActive()
        {
            var avatar = PlayerAvatar.instance;
            // False when there is no local avatar, no map tool controller, or the tool is
            // inactive.
            return avatar != null &&
                avatar.playerAvatarVisuals.playerAvatarRightArm.mapToolController != null &&
                avatar.playerAvatarVisuals.playerAvatarRightArm.mapToolController.Active;
        }

        internal static bool IsInLevel()
        {
            return SemiFunc.RunIsLevel() && GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;
        }
    }
}
