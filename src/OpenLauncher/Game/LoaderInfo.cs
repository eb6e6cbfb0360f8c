/*
 * Defines the loader kinds and a loader-plus-version pair with display names. Name returns fixed
 * labels for some kinds and the enum name for the rest, and ToString appends the version when one
 * is set.
 */
namespace OpenLauncher.Game
{
    public enum LoaderType { None, Forge, NeoForge, Fabric, Quilt, OptiFine, LiteLoader }

    /// <summary>版本里装的一个加载器及其版本号。</summary>
    public class LoaderInfo
    {
        public LoaderType Type { get; set; }
        public string Version { get; set; }

        public static string Name(LoaderType t)
        {
            switch (t)
            {
                case LoaderType.None: return "原版";
                case LoaderType.NeoForge: return "NeoForge";
                case LoaderType.OptiFine: return "OptiFine";
                case LoaderType.LiteLoader: return "LiteLoader";
                default: return t.ToString();
            }
        }

        /// <summary>Modrinth / CurseForge 语境下的加载器名（"fabric"、"forge"…）；原版为 null。</summary>
        public static string Slug(LoaderType t) => t == LoaderType.None ? null : t.ToString().ToLowerInvariant();

        /// <summary>
        /// For example, Fabric with version 0.15.0 shows "Fabric 0.15.0"; without a version only
        /// the name is shown.
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(Version) ? Name(Type) : Name(Type) + " " + Version;
    }
}
