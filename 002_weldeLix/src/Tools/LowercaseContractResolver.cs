/*
 * Serializes every property under its name lowercased.
 */
using Newtonsoft.Json.Serialization;

namespace weldeLix.Tools
{
    public class LowercaseContractResolver : DefaultContractResolver
    {
        protected override string ResolvePropertyName(string propertyName)
        {
            return propertyName.ToLower();
        }
    }
}
