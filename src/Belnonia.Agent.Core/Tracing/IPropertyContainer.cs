/*
 * String key-value properties shared by spans, traces and contexts. They can be extracted as a
 * container and injected into another, with an overwrite flag that defaults to false.
 */
using System.Collections.Generic;

namespace Belnonia.Agent.Tracing
{
    public interface IPropertyContainer
    {
        Dictionary<string, string> props { get; set; }

        IPropertyContainer ExtractProperties();
        void InjectProperties(IPropertyContainer cont, bool overwrite = false);
    }
}
