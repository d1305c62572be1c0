using System.Resources;

namespace ZoomBorder.Design.Properties
{
    /// <summary>
    /// The strings of ZoomBorder's designer metadata, read from Resources.resx beside this file.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager _resourceManager;

        /// <summary>
        /// The manager of the embedded resource ZoomBorder.Design.Properties.Resources.
        /// </summary>
        internal static ResourceManager ResourceManager =>
            _resourceManager ??= new ResourceManager("ZoomBorder.Design.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// The display name of the ZoomBorder class ("ZoomBorder").
        /// </summary>
        internal static string ClassDisplayName_ZoomBorder => ResourceManager.GetString("ClassDisplayName_ZoomBorder");
    }
}
