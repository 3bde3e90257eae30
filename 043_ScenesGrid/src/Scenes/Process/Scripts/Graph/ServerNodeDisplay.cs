/*
 * Turns a node id into the tags and the name drawn on its node. Both paths first ask
 * MissingConsumer for a substitute name. Failing that, Tags uses the parts FacilityNaming derives
 * from the id and attributes, and Name keeps the raw id; each string passes through
 * RichTextSafe.Text with a limit of 64.
 */
using System.Collections.Generic;
using IF.APM.Identity.Keys;
using IF.Unity.Diagnostics.Scripts;
using IF.Unity.Engine.Scripts;
using Scenes.Grid.Scenes.Process.Scripts.Phantom;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// The tags and name a facility is drawn with on its own node; a missing consumer is named after the consumer.
    /// </summary>
    public static class ServerNodeDisplay
    {
        public static string[] Tags(string nodeId, IDictionary<string, object> attributes)
        {
            string dependency = MissingConsumer(nodeId);
            string[] parts = dependency != null
                ? new[] { dependency }
                : FacilityNaming.PartsFor(nodeId, attributes);

            // A fresh array is filled, so the array that FacilityNaming returned is never written
            // into.
            string[] safe = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                safe[i] = RichTextSafe.Text(parts[i], 64);
            }
            return safe;
        }

        public static string Name(string nodeId)
        {
            return RichTextSafe.Text(MissingConsumer(nodeId) ?? nodeId, 64);
        }

        private static string MissingConsumer(string nodeId)
        {
            // Null means IsConsumerKey rejected the id, which sends Tags and Name down their
            // ordinary path; otherwise the id, minus the length of the "phantom:consumer:" prefix,
            // is resolved to a name.
            return PhantomPresentation.IsConsumerKey(nodeId)
                ? DependencyKeyResolver.MissingConsumerName(nodeId.Substring("phantom:consumer:".Length))
                : null;
        }
    }
}
