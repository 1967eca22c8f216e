using Game5S.Common;
using Plugin.Multilingual;
using System;
using System.Globalization;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Game5S.Helpers.Extensions
{
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        private static readonly Lazy<System.Resources.ResourceManager> resmgr = new Lazy<System.Resources.ResourceManager>(() => new System.Resources.ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly));
        private static string ResourceId = GlobalKeys.ResourceFilePath;
        private static CultureInfo ci;
        private static CultureInfo defaultCi;

        public TranslateExtension()
        {
            ci = CrossMultilingual.Current.CurrentCultureInfo;
            defaultCi = CultureInfo.GetCultureInfo("es-ES");
        }

        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
                return string.Empty;

            ci = CrossMultilingual.Current.CurrentCultureInfo;
            var translation = resmgr.Value.GetString(Text, ci);
            if (translation == null)
            {
                translation = resmgr.Value.GetString(Text, defaultCi);
                if (translation == null)
                {
#if DEBUG
                    throw new ArgumentException(
                        string.Format("Key '{0}' was not found in resources '{1}' for culture '{2}'.",
                            Text, ResourceId, ci.Name), "Text");
#else
					translation = Text; 
#endif
                }
            }
            return translation;
        }
    }
}
