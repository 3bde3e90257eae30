using System.Collections.Generic;
using System.Text;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    public static partial class ServerGridReadout
    {
        /// <summary>The digest of what was applied: each entry's id, position and whether it is shown or held, in id order.</summary>
        public static string AppliedDigestHex(IReadOnlyList<ServerGridReadoutEntry> entries)
        {
            var canonical = new StringBuilder();
            foreach (ServerGridReadoutEntry entry in Sorted(entries))
            {
                canonical.Append(entry.Id).Append('\t')
                    .Append(entry.Position.East).Append(',').Append(entry.Position.North).Append(',').Append(entry.Position.Up).Append('\t')
                    .Append(entry.Visible ? 'v' : '-').Append(entry.Held ? 'h' : '-').Append('\n');
            }

            return Sha256Hex(canonical.ToString());
        }
    }
}
