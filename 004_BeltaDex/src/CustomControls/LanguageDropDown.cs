using System;
using System.Collections.Generic;
using System.Linq;

namespace BeltaDex.CustomControls
{
    /// <summary>
    /// The print-language drop-down. Items are LanguageOption values; OnLanguageChanged receives
    /// the code the user picked (not codes chosen with SelectLanguage).
    /// </summary>
    public class LanguageDropDown : CustomDropDown
    {
        public class LanguageOption
        {
            public string Code { get; set; }
            public string DisplayName { get; set; }

            public override string ToString() => DisplayName ?? Code ?? string.Empty;
        }

        public Action<string> OnLanguageChanged { get; set; }

        public string SelectedLanguageCode => (SelectedItem as LanguageOption)?.Code;

        /// <summary>Replaces the listed languages; the selection is cleared.</summary>
        public void SetLanguages(IEnumerable<LanguageOption> options)
        {
            BeginUpdate();
            try
            {
                Items.Clear();
                foreach (var option in options ?? Enumerable.Empty<LanguageOption>())
                    Items.Add(option);
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>Selects the listed language with this code; nothing changes if it is not listed.</summary>
        public void SelectLanguage(string code)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i] is LanguageOption option && string.Equals(option.Code, code, StringComparison.OrdinalIgnoreCase))
                {
                    if (SelectedIndex != i) SelectedIndex = i;
                    return;
                }
            }
        }

        protected override void OnSelectionChangeCommitted(EventArgs e)
        {
            base.OnSelectionChangeCommitted(e);
            OnLanguageChanged?.Invoke(SelectedLanguageCode);
        }
    }
}
