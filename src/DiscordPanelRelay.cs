using UnityEngine;

namespace CustomMainMenu
{
    /// <summary>Which menu a <see cref="DiscordPanelRelay"/> reports on.</summary>
    internal enum RelayKind
    {
        Main,
        Cinematics,
        Eula
    }

    /// <summary>
    /// Sits on a menu that can cover the start screen and reports it opening or closing to
    /// <see cref="DiscordPanelVisibility.Evaluate"/> as an overlay-relay event.
    /// </summary>
    internal sealed class DiscordPanelRelay : MonoBehaviour
    {
        internal RelayKind Kind;

        private void OnEnable() => Report(true);

        private void OnDisable() => Report(false);

        private void Report(bool active)
        {
            // Reports are dropped while the plug-in is off.
            if (!CustomMainMenuPlugin.IsActive)
                return;
            // The new state is passed along because Evaluate trusts the event over the object's
            // own flags. FejdStartup.instance may be null here.
            DiscordPanelVisibility.Evaluate(FejdStartup.instance, Kind, active, $"{Kind} {(active ? "opened" : "closed")}");
        }
    }
}
