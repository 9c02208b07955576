/*
 * Holds game-wide settings as plain auto-properties with no validation, so callers choose any
 * range for the volume and brightness floats.
 */
namespace ProjectB {
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Input;
    using Microsoft.Xna.Framework.Storage;
    using System.IO.IsolatedStorage;

    public class GameSettings {
        /// <summary>
        /// Lifecycle stages kept in Status; nothing here enforces an order of transitions between
        /// them.
        /// </summary>
        public enum GameStatus {
            Started,
            InitializingApplication,
            Unconfirmed,
            RequestDevice,
            WritingSave,
            LoadingSave,
            Loading
        }

        #region Properties
        public GameStatus Status {
            get;
            set;
        }

        /// <summary>
        /// Starts at 0 until a caller sets it, as do SoundVolume and Brightness.
        /// </summary>
        public float MusicVolume {
            get;
            set;
        }

        public float SoundVolume {
            get;
            set;
        }

        public bool InvertControl {
            get;
            set;
        }

        public bool InvertLook {
            get;
            set;
        }

        public float Brightness {
            get;
            set;
        }
        #endregion
    }
}
