/*
 * Sets an extension's softphone template to the default XML from MyPhoneTemplateInfo.
 */
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
    public static class MyPhoneTemplateInfoExtension
    {
        public static void SetDefaultMyPhoneTemplateInfo(this Extension ex)
        {
            var templateInfo = MyPhoneTemplateInfo.GetDefaultTemplateInfo();
            ex.SetMyPhoneTemplateInfoString(templateInfo);
        }
    }
}
