using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// The text of a DS image set: its UNSEP_CHANNEL / SEP_CHANNEL lines name the images (see ImageLib DS.IO).
    /// The image paths can be read and replaced; every other character is written back as it was.
    /// </summary>
    public class DSFile
    {
        readonly string[] lines;
        readonly int[] imageLines;

        public DSFile(string text)
        {
            lines = text.Split('\n');
            imageLines = Enumerable.Range(0, lines.Length)
                .Where(i => (lines[i].StartsWith("UNSEP_CHANNEL") || lines[i].StartsWith("SEP_CHANNEL")) && lines[i].Contains('='))
                .ToArray();
        }

        public int numImages => imageLines.Length;

        public string this[int i]
        {
            get
            {
                var l = lines[imageLines[i]];
                return l.Substring(l.IndexOf('=') + 1).Trim();
            }
            set
            {
                var l = lines[imageLines[i]];
                var path = l.Substring(l.IndexOf('=') + 1);
                // The spacing around the path and the line's own end ("\r") are kept.
                var lead = path.Length - path.TrimStart().Length;
                var tail = System.Math.Min(path.Length - path.TrimEnd().Length, path.Length - lead);
                lines[imageLines[i]] = l.Substring(0, l.Length - path.Length + lead) + value + path.Substring(path.Length - tail);
            }
        }

        public override string ToString()
        {
            return string.Join("\n", lines);
        }
    }
}
