/*
 * Picks one efficacy description by language. Korean prefers the pharmacy's additional text after
 * HTML cleaning, otherwise the standard Korean text. Other languages prefer the localized text,
 * otherwise English.
 */
using System;
using AgentModel.Model;
using AgentModel.Model.NamedPipe;
using AgentModel.Util;

namespace AgentModel.ContentItemWashHandler.Extension
{
    public static class Teoul효능설명Extension
    {
        public static String Handle(this Teoul효능설명 request)
        {
            String data = "";
            if (request.TextLanguage == TEXT_LANGUAGE.KO)
            {
                if (!String.IsNullOrEmpty(request.약국부가효능설명))
                {
                    // 약국부가효능설명 HTML Cleaning
                    data = HtmlSanitizerUtils.CleanHtml(request.약국부가효능설명);

                }
                else
                {
                    data = request.약효설명;
                }
            }
            else
            {
                // Localized text that is only whitespace falls back to English. Because every
                // source is nullable, the returned value can be null when the chosen fallback is
                // unset.
                data = !string.IsNullOrWhiteSpace(request.약효설명Localized) ? request.약효설명Localized : request.약효설명En;
            }
            return data;
        }
    }
}
