/*
 * Gives nine embedded WAV sounds, one for each volume step from 1 to 9. Each property builds a
 * manifest resource name from its number and opens that resource. A new call is made on every
 * read, so each caller gets the stream that call returns.
 */
using System.IO;

namespace CtgGUI.Properties
{
    /// <summary>
    /// The fetal heart sounds, one per volume step, embedded from Properties/Sounds (blank placeholders for now).
    /// </summary>
    internal static class Resources
    {
        static Stream Sound(int volume)
        {
            // Volume 3 looks up "CtgGUI.Properties.Sounds.CtgUltraSound3.wav". A name with no
            // matching resource returns null rather than throwing.
            return typeof(Resources).Assembly.GetManifestResourceStream("CtgGUI.Properties.Sounds.CtgUltraSound" + volume + ".wav");
        }

        internal static Stream CtgUltraSound1 { get { return Sound(1); } }
        internal static Stream CtgUltraSound2 { get { return Sound(2); } }
        internal static Stream CtgUltraSound3 { get { return Sound(3); } }
        internal static Stream CtgUltraSound4 { get { return Sound(4); } }
        internal static Stream CtgUltraSound5 { get { return Sound(5); } }
        internal static Stream CtgUltraSound6 { get { return Sound(6); } }
        internal static Stream CtgUltraSound7 { get { return Sound(7); } }
        internal static Stream CtgUltraSound8 { get { return Sound(8); } }
        internal static Stream CtgUltraSound9 { get { return Sound(9); } }
    }
}
