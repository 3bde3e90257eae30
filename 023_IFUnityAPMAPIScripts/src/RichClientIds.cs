using System;

namespace IF.Unity.APM.API.Scripts
{
    /// <summary>
    /// Identifies the rich client that records a performance, so the platform distinguishes a
    /// 3D session from a 2D session even where both emit the same event — for example, recorded
    /// from the shared launcher rather than from each client's own code.
    /// </summary>
    public class RichClientIds
    {
        /// <summary>
        /// The 3D (Unity spatial) client.
        /// </summary>
        public static readonly Guid ThreeDClient = new Guid("00000000-1337-0001-0000-000000000000");

        /// <summary>
        /// The 2D (web) client.
        /// </summary>
        public static readonly Guid WebClient = new Guid("00000000-1337-0002-0000-000000000000");
    }
}
