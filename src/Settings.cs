using Monocle;
using FMOD.Studio;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.Linja
{
    public enum QuickRestartModes
    {
        Off,
        /// <summary>
        /// Applies quick restart only in timed rooms.
        /// </summary>
        TimedRoomsOnly,
        On
    }
}

namespace Celeste.Mod.Linja
{
    public enum GhostModes
    {
        None,
        NextMedal,
        PB, // Refers to the player's personal best run
        Author
    }
}
