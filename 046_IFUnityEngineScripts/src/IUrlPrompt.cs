/*
 * A single method that takes a URL string. Each implementer decides what prompting means.
 */
using System;

namespace IF.Unity.Engine.Scripts
{
    public interface IUrlPrompt
    {
        void UrlPrompt(String url);
    }
}
