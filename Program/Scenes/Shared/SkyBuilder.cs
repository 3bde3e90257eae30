using System.Linq;
using IF.Unity.Environment.Scripts;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.StandIn;

namespace Program.Scenes.Shared
{
    /// <summary>
    /// The sky: a volume with an HDRI sky, and the skybox preference that lists the skies (the preferences window's
    /// Skybox dropdown) and puts the chosen one on it. The skies are the developer console's "set skybox" three, in its
    /// order.
    /// </summary>
    public static class SkyBuilder
    {
        public static SkyboxPreferenceControl Build()
        {
            using var wiring = Engine.Deferred();
            var go = new GameObject("Sky", typeof(Volume), typeof(SkyboxPreferenceControl));
            var volume = go.GetComponent<Volume>();
            volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            volume.profile.Add<HDRISky>();
            var sky = go.GetComponent<SkyboxPreferenceControl>();
            sky.TargetVolume = volume;
            sky.Skies = new[] { "Night", "Dusk", "Day" }
                .Select(name => new SkyboxPreferenceControl.Sky { Name = name, Texture = new Cubemap { name = "Skybox " + name } }).ToArray();
            return sky;
        }
    }
}
