/*
 * Holds one step's index, its duration and whether that duration is random.
 */
using System;

namespace CtgGUI
{
    public class CtgStep
    {
        public int Index { get; set; }
        public bool RandomDuration { get; set; }
        public int Duration { get; set; }
    }
}
