/*
 * Supplies localized texts for a subscription-expiry chat notice: a sender display name and a
 * message body template. Both lookups choose the text by the code that
 * MailTemplateFuncs.GetMyCulture2Letters returns for the phone system, and fall back to the EN
 * entry when that code has no key. The body strings keep a {0} placeholder for the expiry date;
 * nothing here formats it, so filling it is left to the caller.
 */
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Mail;

/// <summary>
/// The two dictionaries are filled once during static initialization and are only read afterwards.
/// </summary>
public static class LicenseStrings
{
    /// <summary>
    /// Sender names keyed by uppercase two-letter codes. The keys mirror those of the body
    /// dictionary, so for a given code both texts come in the same language, and the UK key holds
    /// the same text as EN.
    /// </summary>
    private static readonly Dictionary< string, string > _licenseChatFromNames = new()
                                                                                 {
                                                                                     { "EN", "System Notification" },
                                                                                     { "DE", "Systembenachrichtigung" },
                                                                                     { "IT", "Notifica di Sistema" },
                                                                                     { "ES", "Notificación del Sistema" },
                                                                                     { "RU", "Системное сообщение" },
                                                                                     { "FR", "Notification Système" },
                                                                                     { "PT", "Notificação do Sistema" },
                                                                                     { "PL", "Powiadomienie systemowe" },
                                                                                     { "ZH", "系统通知" },
                                                                                     { "UK", "System Notification" }
                                                                                 };

    /// <summary>
    /// Body templates with the same keys. Each contains exactly one {0} for the expiry date, and
    /// some are joined from two literals at compile time, so an edit must keep the placeholder and
    /// the spacing around the join, and any other literal brace would need doubling for
    /// format-style filling.
    /// </summary>
    private static readonly Dictionary< string, string > _licenseChatBody = new()
                                                                            {
                                                                                {
                                                                                    "EN", "Your BRIVOLIA Subscription will expire on {0}. For more info click here https://www.pbx-vendor.example/contact/"
                                                                                },
                                                                                {
                                                                                    "DE",
                                                                                    "Ihr BRIVOLIA-Abonnement läuft am {0} ab. Weitere Informationen finden Sie hier: https://www.pbx-vendor.example/contact/?lang=de"
                                                                                },
                                                                                {
                                                                                    "IT", "Il tuo abbonamento BRIVOLIA scadrà il {0}. Per ulteriori informazioni, Cliccare qui " +
                                                                                          " https://www.pbx-vendor.example/contact/?lang=it"
                                                                                },
                                                                                {
                                                                                    "ES", "Su suscripción BRIVOLIA expirará el {0}. Para más información haga clic aquí https://www.pbx-vendor.example/contact/?lang=es"
                                                                                },
                                                                                {
                                                                                    "RU", "Ваша подписка BRIVOLIA истекает {0}. Дополнительная информация: https://www.pbx-vendor.example/contact/?lang=ru"
                                                                                },
                                                                                {
                                                                                    "FR", "Votre souscription BRIVOLIA expirera le {0}. Pour plus d'informations, cliquez ici https://www.pbx-vendor.example/contact/?lang=fr"
                                                                                },
                                                                                {
                                                                                    "PT", "Sua Assinatura BRIVOLIA expirará em {0}. Para obter mais informações, clique aqui" +
                                                                                          " https://www.pbx-vendor.example/contact/?lang=br"
                                                                                },
                                                                                {
                                                                                    "PL", "Twoja subskrypcja BRIVOLIA wygaśnie w dniu {0}. Aby uzyskać więcej informacji, kliknij tutaj" +
                                                                                          " https://www.pbx-vendor.example/contact/?lang=pl"
                                                                                },
                                                                                {
                                                                                    "ZH", "您的 BRIVOLIA 订阅将于 {0}到期。如需了解更多信息，请点击此处 https://www.pbx-vendor.example/contact/"
                                                                                },
                                                                                {
                                                                                    "UK", "Your BRIVOLIA Subscription will expire on {0}. For more info click here https://www.pbx-vendor.example/contact/"
                                                                                }
                                                                            };

    /// <summary>
    /// Looks up the code in the given dictionary and returns the match, otherwise the EN entry. The
    /// default comparer is ordinal and case-sensitive, so a lowercase code such as "de" misses and
    /// yields English, and a null code makes TryGetValue throw ArgumentNullException.
    /// </summary>
    private static string GetLocalText(IPhoneSystem ps, Dictionary< string, string > dict)
    {
      if ( !dict.TryGetValue( MailTemplateFuncs.GetMyCulture2Letters(ps), out var txt ) )
      {
        // EN must stay in both dictionaries; without it, this fallback throws KeyNotFoundException
        // for every unmatched code, for example "NL".
        return dict[ "EN" ];
      }

      return txt;
    }

    /// <summary>
    /// Each call repeats the culture lookup, and nothing is cached per phone system.
    /// </summary>
    public static string ChatFromName( IPhoneSystem ps ) { return GetLocalText( ps, _licenseChatFromNames ); }

    /// <summary>
    /// Returns the unformatted template, so the caller must replace {0} before display; with "DE",
    /// for example, the German sentence comes back with {0} still in it.
    /// </summary>
    public static string ChatBody( IPhoneSystem ps ) { return GetLocalText( ps, _licenseChatBody ); }
}
