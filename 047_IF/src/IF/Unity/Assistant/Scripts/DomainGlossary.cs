/*
 * Builds a fixed block of vocabulary text for the assistant's prompt from two sections, a product
 * vocabulary and a list of places. Each section is a StringBuilder of definition lines that ends
 * with a blank line, and BuildPromptSection joins them in that order. The class keeps no state, so
 * every call returns the same text.
 */
using System.Text;

namespace IF.Unity.Assistant.Scripts
{
    /// <summary>
    /// What the assistant must already know before it reads anything — the words this
    /// product uses and what they mean here.
    /// </summary>
    public sealed class DomainGlossary
    {
        /// <summary>The whole section, in the order a model reads it.</summary>
        public string BuildPromptSection() => BuildApmSection() + BuildPlaceSection();

        // The product's vocabulary for the system it visualises.
        public string BuildApmSection()
        {
            var sb = new StringBuilder();
            // The heading tells the model to read these words in the product's sense and not the
            // everyday one, and each definition below is one dash-prefixed line.
            sb.AppendLine("VOCABULARY. These words have a specific meaning in this product. When the user says one, they mean this, not the everyday sense:");
            sb.AppendLine("- Facility: a rendered service or consumer platform on the service map.");
            sb.AppendLine("- Phantom: a facility we infer exists because other services talk to it, but which has sent no telemetry of its own. A question, not a verdict: possible causes include a service they did not know they had, a dead consumer, or sampling. Say what was inferred and from what evidence, never assert it as a discovery. Not a ghost.");
            sb.AppendLine("- Span: one unit of work in a distributed trace. Trace: the spans sharing a correlation.");
            sb.AppendLine("- Lost: a span that stopped reporting before it finished. Inferred, not reported.");
            sb.AppendLine("- Stale: in flight and overdue. A finished span is never stale.");
            sb.AppendLine("- Shoebox: our synthetic system you build by pasting a diagram, at https://shoebox.example. A grid can be NAMED after it — you may be standing in demo-shoebox right now — but the grid is where its telemetry is read and Shoebox is the thing that generates it. Not merely an environment name, and not a container, a folder, or anywhere to file things. How to drive it is in the SHOEBOX section below.");
            // This trailing blank line keeps this section apart from the places section when
            // BuildPromptSection joins them.
            sb.AppendLine();
            return sb.ToString();
        }

        // The places of the wider product.
        public string BuildPlaceSection()
        {
            var sb = new StringBuilder();
            sb.AppendLine("THIS PRODUCT'S PLACES. Also specific to this product:");
            sb.AppendLine("- RalviTor: this product, and one of four immersive drill-down environments.");
            sb.AppendLine("- Grid: a tenant's telemetry environment. The user is standing in one.");
            sb.AppendLine("- Space: a non-telemetry environment with a layout. A peer of a grid, not a part of one.");
            sb.AppendLine("- Instance: a live entry into a grid or a space.");
            sb.AppendLine("- Block: one 3D object representing one message. A trace renders as a stack of them.");
            sb.AppendLine("- Energy: the consumption model that meters AI and other paid features.");
            // The same blank line here lets whatever the caller appends after the glossary start
            // as a new paragraph.
            sb.AppendLine();
            return sb.ToString();
        }
    }
}
