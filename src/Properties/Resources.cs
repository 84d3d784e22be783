/*
 * Loads the embedded logo bitmap by name through one shared ResourceManager bound to this
 * assembly's Resources resource set.
 */
using System.Drawing;
using System.Resources;

namespace AutoUpdate.Properties
{
    internal class Resources
    {
        static readonly ResourceManager resourceManager = new ResourceManager("AutoUpdate.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap logo
        {
            get { return (Bitmap)resourceManager.GetObject("logo"); }
        }
    }
}
