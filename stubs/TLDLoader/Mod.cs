/*
 * Plain stand-in for the mod loader's Mod base class, written from the mod's overrides: the
 * identity properties the loader lists and the callbacks it calls.
 */
namespace TLDLoader
{
    public abstract class Mod
    {
        public abstract string ID { get; }
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract string Version { get; }
        public virtual bool UseAssetsFolder => false;
        public virtual bool LoadInMenu => false;
        public virtual bool LoadInDB => false;

        /// <summary>Called once the game's item database exists (LoadInDB).</summary>
        public virtual void DbLoad()
        {
        }

        /// <summary>Called when the main menu loads (LoadInMenu).</summary>
        public virtual void OnMenuLoad()
        {
        }

        /// <summary>Called when a game is loaded.</summary>
        public virtual void OnLoad()
        {
        }

        public virtual void Update()
        {
        }

        public virtual void FixedUpdate()
        {
        }

        public virtual void OnGUI()
        {
        }

        /// <summary>Draws the mod's settings screen; called from the loader's OnGUI while it is open.</summary>
        public virtual void Config()
        {
        }
    }
}
