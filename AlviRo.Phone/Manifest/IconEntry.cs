/*
 * Serializable record pairing a name string with an icon string.
 */
using System;

namespace AlviRo.Phone.Manifest
{
    [Serializable]
    internal class IconEntry
    {
        public string Name { get; set; }
        public string Icon { get; set; }
    }
}
