// Stand-in for WPF's System.Windows.Application: there is no WPF application here, so Current is
// null. ThemeInfoAttribute is only there so that Mono can read the VS SDK's assembly attributes.
namespace System.Windows
{
    public enum ResourceDictionaryLocation
    {
        None,
        SourceAssembly,
        ExternalAssembly
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ThemeInfoAttribute : Attribute
    {
        public ThemeInfoAttribute(ResourceDictionaryLocation themeDictionaryLocation, ResourceDictionaryLocation genericDictionaryLocation)
        {
        }
    }

    /// <summary>
    /// The only member that the VS SDK's ThreadHelper reads.
    /// </summary>
    public class Application
    {
        public static Application Current
        {
            get
            {
                return null;
            }
        }
    }
}
