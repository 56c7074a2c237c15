/*
 * The tray icons, one per status, embedded in the assembly. The .ico files are blank placeholders.
 */
using System.Drawing;

namespace mideVex.Zalvinor.Transfer.ClientGUI.Icons
{
    internal static class IconResource
    {
        internal static Icon ok { get { return Load("ok"); } }

        internal static Icon error { get { return Load("error"); } }

        internal static Icon working { get { return Load("working"); } }

        internal static Icon configuration { get { return Load("configuration"); } }

        private static Icon Load(string name)
        {
            using (var stream = typeof(IconResource).Assembly.GetManifestResourceStream(typeof(IconResource).Namespace + "." + name + ".ico"))
            {
                return new Icon(stream);
            }
        }
    }
}
