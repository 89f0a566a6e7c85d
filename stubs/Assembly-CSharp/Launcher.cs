// Stand-in for the game's toolbar (application launcher) and its buttons. It is not the real
// game: nothing is drawn; buttons keep their on/off state and call back like the real ones, and
// drivers press them through Click.
using System.Collections.Generic;
using UnityEngine;

public delegate void Callback();

namespace KSP.UI.Screens
{
    /// <summary>
    /// Exists only in flight; the scene switch creates and clears <see cref="Instance"/>.
    /// </summary>
    public class ApplicationLauncher
    {
        [System.Flags]
        public enum AppScenes
        {
            NEVER = 0,
            SPACECENTER = 1,
            FLIGHT = 2,
            MAPVIEW = 4,
            VAB = 8,
            SPH = 16,
            TRACKSTATION = 32,
            ALWAYS = 63,
        }

        public static ApplicationLauncher Instance { get; internal set; }

        /// <summary>Driver: the buttons on the toolbar now.</summary>
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        internal ApplicationLauncher()
        {
        }

        /// <summary>
        /// Only the on/off callbacks matter here: there is no pointer to hover and nothing
        /// enables or disables buttons.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton button = new ApplicationLauncherButton(onTrue, onFalse);
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            Buttons.Remove(button);
        }
    }

    public class ApplicationLauncherButton
    {
        private readonly Callback _onTrue;
        private readonly Callback _onFalse;

        internal ApplicationLauncherButton(Callback onTrue, Callback onFalse)
        {
            _onTrue = onTrue;
            _onFalse = onFalse;
        }

        /// <summary>Driver: whether the button shows as pressed.</summary>
        public bool IsOn { get; private set; }

        public void SetTrue(bool makeCall = true)
        {
            IsOn = true;
            if (makeCall && _onTrue != null)
                _onTrue();
        }

        public void SetFalse(bool makeCall = true)
        {
            IsOn = false;
            if (makeCall && _onFalse != null)
                _onFalse();
        }

        /// <summary>
        /// Driver: the player clicks the button, which flips it and calls back.
        /// </summary>
        public void Click()
        {
            if (IsOn)
                SetFalse(true);
            else
                SetTrue(true);
        }
    }
}
